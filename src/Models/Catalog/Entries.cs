/*
 * XML-serializable model of one page of catalog entries, together with the overall entry count and
 * the number of pages.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("CatalogEntries")]
    public class Entries
    {
        /// <summary>
        /// The list starts empty, so a document with no Entries elements yields an empty list
        /// rather than null.
        /// </summary>
        public Entries()
        {
            EntryList = new List<Entry>();
            TotalCount = 0;
            TotalPages = 0;
        }

        [XmlElement("Entries")]
        public List<Entry> EntryList { get; set; }

        [XmlElement("TotalCount")]
        public int TotalCount { get; set; }

        [XmlElement("TotalPages")]
        public int TotalPages { get; set; }
    }
}
