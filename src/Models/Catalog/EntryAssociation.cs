/*
 * XML-serializable model of one link inside an association: a type, a sort order, and the target
 * entry given both by code and as a resource link.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("EntryAssociation")]
    public class EntryAssociation
    {
        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }

        [XmlElement("Type")]
        public string Type { get; set; }

        [XmlElement("CatalogEntryCode")]
        public string CatalogEntryCode { get; set; }

        /// <summary>
        /// Read and written under the element name CatalogEntry, not the property name.
        /// </summary>
        [XmlElement("CatalogEntry")]
        public ResourceLink Entry { get; set; }
    }
}
