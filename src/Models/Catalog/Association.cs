/*
 * XML-serializable model of a named, described association from one catalog entry, given by code,
 * to a list of related entries, each with its own sort order.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("Association")]
    public class Association
    {
        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("CatalogEntryCode")]
        public string CatalogEntryCode { get; set; }

        [XmlElement("Description")]
        public string Description { get; set; }

        /// <summary>
        /// XmlElement on a list writes each item as a repeated EntryAssociations element directly
        /// under Association, without a wrapper element.
        /// </summary>
        [XmlElement("EntryAssociations")]
        public List<EntryAssociation> EntryAssociations { get; set; }
    }
}
