/*
 * XML-serializable meta field: a name, a type given as text, and per-language values written as
 * repeated Values elements.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
	/// <summary>
	/// Meta FIeld Property
	/// </summary>
	[Serializable, XmlRoot("MetaField")]
	public class MetaFieldProperty
	{
		[XmlElement("Name")]
		public string Name { get; set; }

		[XmlElement("Type")]
		public string Type { get; set; }

		[XmlElement("Values")]
		public List<MetaFieldData> Data { get; set; } 
	}
}
