using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
	/// <summary>
	/// data value for the meta field, which is multi-language supported
	/// </summary>
	[Serializable, XmlRoot("Data")]
	public class CatalogMetaFieldData
	{
		/// <summary>
		/// One entry per language; Language pairs with Value for a localized meta field value.
		/// </summary>
		[XmlElement("Language")]
		public string Language { get; set; }
		[XmlElement("Value")]
		public string Value { get; set; }
	}
}
