/*
 * Carries one parent-child link between two entries, named by their codes, for XML transfer.
 * Quantity (decimal) and SortOrder (int) are always written and default to 0.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("EntryRelation")]
    public class EntryRelation
    {
        [XmlElement("ParentEntryCode")]
        public string ParentEntryCode { get; set; }

        [XmlElement("ChildEntryCode")]
        public string ChildEntryCode { get; set; }

        [XmlElement("RelationType")]
        public string RelationType { get; set; }

        [XmlElement("Quantity")]
        public decimal Quantity { get; set; }

        [XmlElement("GroupName")]
        public string GroupName { get; set; }

        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }
    }
}
