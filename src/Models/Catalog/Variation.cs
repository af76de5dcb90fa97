namespace EPiServer.Integration.Models.Catalog
{
    using System;
    using System.Xml.Serialization;

    /// <summary>
    /// Variation class
    /// </summary>
    [Serializable]
    [XmlRoot("Variation")]
    public class Variation
    {
        /// <summary>
        /// Gets or sets the min quantity
        /// </summary>
        [XmlElement("MinQuantity")]
        public decimal MinQuantity { get; set; }

        /// <summary>
        /// Gets or sets the max quantity
        /// </summary>
        [XmlElement("MaxQuantity")]
        public decimal MaxQuantity { get; set; }

        /// <summary>
        /// Gets or sets the weight quantity
        /// </summary>
        [XmlElement("Weight")]
        public decimal Weight { get; set; }

        /// <summary>
        /// Gets or sets the tax category.
        /// </summary>
        [XmlElement("TaxCategory")]
        public string TaxCategory { get; set; }
    }
}
