/*
 * Holds one catalog's settings as a record for XmlSerializer, with each element named as its
 * property. Languages, Nodes and Entries carry [XmlElement], so each list item is written as its
 * own repeated element directly under Catalog, with no wrapping list element. For example, two
 * languages give two sibling <Languages> elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("Catalog")]
    public class Catalog
    {
        /// <summary>
        /// Only Languages starts as an empty list. Nodes and Entries stay null on a newly
        /// constructed Catalog, so code that fills one in memory must create them before adding.
        /// </summary>
        public Catalog()
        {
            Languages = new List<CatalogLanguage>();
        }

        [XmlElement("ApplicationId")]
        public Guid ApplicationId { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        /// <summary>
        /// StartDate and EndDate are non-nullable, so an unset value is written as
        /// DateTime.MinValue rather than left out.
        /// </summary>
        [XmlElement("StartDate")]
        public DateTime StartDate { get; set; }

        [XmlElement("EndDate")]
        public DateTime EndDate { get; set; }

        [XmlElement("IsActive")]
        public bool IsActive { get; set; }

        [XmlElement("IsPrimary")]
        public bool IsPrimary { get; set; }

        [XmlElement("Owner")]
        public string Owner { get; set; }

        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }

        [XmlElement("DefaultCurrency")]
        public string DefaultCurrency { get; set; }

        [XmlElement("DefaultLanguage")]
        public string DefaultLanguage { get; set; }

        [XmlElement("WeightBase")]
        public string WeightBase { get; set; }

        [XmlElement("Languages")]
        public List<CatalogLanguage> Languages { get; set; }

        [XmlElement("Nodes")]
        public List<ResourceLink> Nodes { get; set; }

        [XmlElement("Entries")]
        public List<ResourceLink> Entries { get; set; }
    }
}
