/*
 * Ties an asset key to a catalog entry or a node by code, for XML transfer. Each string left null
 * is omitted from the XML, while SortOrder is always written.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("ItemAsset")]
    public class ItemAsset
    {
        [XmlElement("AssetKey")]
        public string AssetKey { get; set; }

        [XmlElement("AssetType")]
        public string AssetType { get; set; }

        [XmlElement("GroupName")]
        public string GroupName { get; set; }

        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }

        [XmlElement("CatalogEntryCode")]
        public string CatalogEntryCode { get; set; }

        [XmlElement("CatalogNodeCode")]
        public string CatalogNodeCode { get; set; }
    }
}
