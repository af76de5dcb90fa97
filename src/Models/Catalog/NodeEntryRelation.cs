namespace EPiServer.Integration.Models.Catalog
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Contains node entry relation
    /// </summary>
    [Serializable]
    [XmlRoot("NodeEntryRelation")]
    public class NodeEntryRelation
    {
        /// <summary>
        /// Gets or sets the sort order
        /// </summary>
        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }

        /// <summary>
        /// Gets or sets the node code
        /// </summary>
        [XmlElement("NodeCode")]
        public string NodeCode { get; set; }

        /// <summary>
        /// Gets or sets the entry code
        /// </summary>
        [XmlElement("EntryCode")]
        public string EntryCode { get; set; }
    }
}
