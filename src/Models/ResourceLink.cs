/*
 * XML-serializable link record with a title, a type and a target address, written under a Link
 * root element.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models
{
	[Serializable, XmlRoot("Link")]
	public class ResourceLink
	{
		[XmlElement("Title")]
		public string Title { get; set; }

		[XmlElement("Type")]
		public string Type { get; set; }

		[XmlElement("Href")]
		public string Href { get; set; }
	}
}
