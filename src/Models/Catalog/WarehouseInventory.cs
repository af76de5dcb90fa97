/*
 * Records the stock of one entry at one warehouse, keyed by CatalogEntryCode and WarehouseCode,
 * for XML transfer.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("WarehouseInventory")]
    public class WarehouseInventory
    {
        [XmlElement("ApplicationId")]
        public Guid ApplicationId { get; set; }

        [XmlElement("CatalogEntryCode")]
        public string CatalogEntryCode { get; set; }

        [XmlElement("WarehouseCode")]
        public string WarehouseCode { get; set; }

        [XmlElement("InventoryStatus")]
        public string InventoryStatus { get; set; }

        [XmlElement("AllowBackorder")]
        public bool AllowBackorder { get; set; }

        [XmlElement("AllowPreorder")]
        public bool AllowPreorder { get; set; }

        /// <summary>
        /// The availability dates are nullable and independent of AllowBackorder and AllowPreorder;
        /// nothing here requires a date when a flag is true. A null date is written with xsi:nil.
        /// </summary>
        [XmlElement("BackorderAvailabilityDate")]
        public DateTime? BackorderAvailabilityDate { get; set; }

        [XmlElement("PreorderAvailabilityDate")]
        public DateTime? PreorderAvailabilityDate { get; set; }

        /// <summary>
        /// Quantities are decimals, so fractional stock is kept. They default to 0, and no sign or
        /// range check is made here.
        /// </summary>
        [XmlElement("BackorderQuantity")]
        public decimal BackorderQuantity { get; set; }

        [XmlElement("InStockQuantity")]
        public decimal InStockQuantity { get; set; }

        [XmlElement("PreorderQuantity")]
        public decimal PreorderQuantity { get; set; }

        [XmlElement("ReorderMinQuantity")]
        public decimal ReorderMinQuantity { get; set; }

        [XmlElement("ReservedQuantity")]
        public decimal ReservedQuantity { get; set; }
    }
}
