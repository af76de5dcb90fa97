/*
 * Holds a warehouse's identity, role flags, ordering values and a flat contact address as an
 * XML-serializable record. Every property maps to an element of the same name. XmlSerializer
 * leaves out string properties that are null, while the bools and ints are always written, so an
 * unset flag reads back as false and an unset order as 0.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
    [Serializable]
    [XmlRoot("Warehouse")]
    public class Warehouse
    {
        [XmlElement("ApplicationId")]
        public Guid ApplicationId { get; set; }

        [XmlElement("Code")]
        public string Code { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        /// <summary>
        /// The four role flags are independent. Nothing here stops a warehouse being, for example,
        /// both a fulfillment center and a pickup location.
        /// </summary>
        [XmlElement("IsActive")]
        public bool IsActive { get; set; }

        [XmlElement("IsPrimary")]
        public bool IsPrimary { get; set; }

        [XmlElement("IsFulfillmentCenter")]
        public bool IsFulfillmentCenter { get; set; }

        [XmlElement("IsPickupLocation")]
        public bool IsPickupLocation { get; set; }

        [XmlElement("IsDeliveryLocation")]
        public bool IsDeliveryLocation { get; set; }

        /// <summary>
        /// FulfillmentPriorityOrder and SortOrder are separate int orderings. Both default to 0,
        /// and neither is checked for uniqueness here.
        /// </summary>
        [XmlElement("FulfillmentPriorityOrder")]
        public int FulfillmentPriorityOrder { get; set; }

        [XmlElement("SortOrder")]
        public int SortOrder { get; set; }

        /// <summary>
        /// The contact address sits inline on the warehouse rather than in a nested element, so its
        /// fields appear as flat siblings of Code and Name.
        /// </summary>
        [XmlElement("FirstName")]
        public string FirstName { get; set; }

        [XmlElement("LastName")]
        public string LastName { get; set; }

        [XmlElement("Organization")]
        public string Organization { get; set; }

        [XmlElement("Line1")]
        public string Line1 { get; set; }

        [XmlElement("Line2")]
        public string Line2 { get; set; }

        [XmlElement("City")]
        public string City { get; set; }

        [XmlElement("State")]
        public string State { get; set; }

        /// <summary>
        /// Country and region each have a code field and a name field, set independently of each
        /// other.
        /// </summary>
        [XmlElement("CountryCode")]
        public string CountryCode { get; set; }

        [XmlElement("CountryName")]
        public string CountryName { get; set; }

        [XmlElement("PostalCode")]
        public string PostalCode { get; set; }

        [XmlElement("RegionCode")]
        public string RegionCode { get; set; }

        [XmlElement("RegionName")]
        public string RegionName { get; set; }

        [XmlElement("DaytimePhoneNumber")]
        public string DaytimePhoneNumber { get; set; }

        [XmlElement("EveningPhoneNumber")]
        public string EveningPhoneNumber { get; set; }

        [XmlElement("FaxNumber")]
        public string FaxNumber { get; set; }

        [XmlElement("Email")]
        public string Email { get; set; }
    }
}
