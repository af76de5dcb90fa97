/*
 * Represents one price of a catalog entry, keyed by entry code, market, currency and minimum
 * quantity, as an XML-serializable record.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("Price")]
    public class Price
    {
        /// <summary>
        /// A null PriceValueId is written as an empty element marked xsi:nil.
        /// </summary>
        [XmlElement("PriceValueId")]
        public long? PriceValueId { get; set; }

        [XmlElement("ApplicationId")]
        public Guid ApplicationId { get; set; }

        [XmlElement("CatalogEntryCode")]
        public string CatalogEntryCode { get; set; }

        [XmlElement("MarketId")]
        public string MarketId { get; set; }

        [XmlElement("CurrencyCode")]
        public string CurrencyCode { get; set; }

        [XmlElement("UnitPrice")]
        public decimal UnitPrice { get; set; }

        [XmlElement("MinQuantity")]
        public decimal MinQuantity { get; set; }

        [XmlElement("PriceTypeId")]
        public string PriceTypeId { get; set; }

        [XmlElement("PriceCode")]
        public string PriceCode { get; set; }

        [XmlElement("ValidFrom")]
        public DateTime ValidFrom { get; set; }

        /// <summary>
        /// ValidUntil is nullable, so it can be left unset. ValidFrom is not, so an unset ValidFrom
        /// is sent as DateTime.MinValue.
        /// </summary>
        [XmlElement("ValidUntil")]
        public DateTime? ValidUntil { get; set; }
    }
}
