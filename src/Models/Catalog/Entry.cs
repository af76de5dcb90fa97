/*
 * Describes a catalog entry for XML transfer: scalar fields, one optional parent link and
 * variation, and ResourceLink lists for its children, nodes, assets, associations, inventories and
 * prices. Every list carries [XmlElement], so XmlSerializer writes its items as repeated sibling
 * elements named after the property, with no wrapper. A null string or reference property is left
 * out of the XML.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("Entry")]
    public class Entry
    {
        /// <summary>
        /// SeoInfo and MetaFields start empty, while the six ResourceLink lists start null and must
        /// be created before items are added in code.
        /// </summary>
        public Entry()
        {
            SeoInfo = new List<SeoInfo>();
            MetaFields = new List<MetaFieldProperty>();
        }

        /// <summary>
        /// Nullable, unlike Catalog.ApplicationId, so it can be left unset; a null value is written
        /// as an empty element marked xsi:nil.
        /// </summary>
        [XmlElement("ApplicationId")]
        public Guid? ApplicationId { get; set; }

        [XmlElement("Code")]
        public string Code { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("Catalog")]
        public string Catalog { get; set; }

        [XmlElement("MetaClass")]
        public string MetaClass { get; set; }

        [XmlElement("EntryType")]
        public string EntryType { get; set; }

        [XmlElement("StartDate")]
        public DateTime StartDate { get; set; }

        [XmlElement("EndDate")]
        public DateTime EndDate { get; set; }

        [XmlElement("IsActive")]
        public bool IsActive { get; set; }

        [XmlElement("InventoryStatus")]
        public string InventoryStatus { get; set; }

        /// <summary>
        /// ParentCatalogEntry and Variation are single nested elements, not lists, and each is
        /// omitted when null.
        /// </summary>
        [XmlElement("ParentCatalogEntry")]
        public ResourceLink ParentCatalogEntry { get; set; }

        [XmlElement("Variation")]
        public Variation Variation { get; set; }

        [XmlElement("SeoInfo")]
        public List<SeoInfo> SeoInfo { get; set; }

        [XmlElement("MetaFields")]
        public List<MetaFieldProperty> MetaFields { get; set; }

        [XmlElement("ChildCatalogEntries")]
        public List<ResourceLink> ChildCatalogEntries { get; set; }

        [XmlElement("Nodes")]
        public List<ResourceLink> Nodes { get; set; }

        [XmlElement("Assets")]
        public List<ResourceLink> Assets { get; set; }

        [XmlElement("Associations")]
        public List<ResourceLink> Associations { get; set; }

        [XmlElement("WarehouseInventories")]
        public List<ResourceLink> WarehouseInventories { get; set; }

        [XmlElement("Prices")]
        public List<ResourceLink> Prices { get; set; }
    }
}
