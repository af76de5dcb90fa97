using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models
{
	/// <summary>
	/// data value for the meta field, which is multi-language supported
	/// </summary>
	[Serializable, XmlRoot("Data")]
	public class MetaFieldData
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
