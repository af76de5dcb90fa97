/*
 * Describes a catalog node for XML transfer: scalar settings, its parent given both as a code and
 * as a ResourceLink, and lists of links to child nodes, assets and entries. As in Entry, each list
 * with [XmlElement] is written as repeated elements named after the property, without a wrapper.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("Node")]
    public class Node
    {
        /// <summary>
        /// Only SeoInfo and MetaFields start empty; Children, Assets and Entries stay null until
        /// they are assigned.
        /// </summary>
        public Node()
        {
            SeoInfo = new List<SeoInfo>();
            MetaFields = new List<MetaFieldProperty>();
        }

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

        [XmlElement("ParentNodeCode")]
        public string ParentNodeCode { get; set; }

        /// <summary>
        /// Nothing here ties this link to ParentNodeCode. The two are set and serialized
        /// independently.
        /// </summary>
        [XmlElement("ParentNode")]
        public ResourceLink ParentNode { get; set; }

        [XmlElement("StartDate")]
        public DateTime StartDate { get; set; }

        [XmlElement("EndDate")]
        public DateTime EndDate { get; set; }

        [XmlElement("IsActive")]
        public bool IsActive { get; set; }

        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }

        [XmlElement("SeoInfo")]
        public List<SeoInfo> SeoInfo { get; set; }

        [XmlElement("MetaFields")]
        public List<MetaFieldProperty> MetaFields { get; set; }

        [XmlElement("Children")]
        public List<ResourceLink> Children { get; set; }

        [XmlElement("Assets")]
        public List<ResourceLink> Assets { get; set; }

        [XmlElement("Entries")]
        public List<ResourceLink> Entries { get; set; }
    }
}
