/*
 * XML-serializable model that places a child catalog node under a parent node, both given by code,
 * with a sort order for the child.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("NodeRelation")]
    public class NodeRelation
    {
        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }

        [XmlElement("ParentNodeCode")]
        public string ParentNodeCode { get; set; }

        [XmlElement("ChildNodeCode")]
        public string ChildNodeCode { get; set; }
    }
}
