/*
 * XML-serializable SEO text for one item in one language, each property written as a child element
 * under a SeoInfo root.
 */
using System;
using System.Xml.Serialization;

namespace EPiServer.Integration.Models.Catalog
{
	[Serializable, XmlRoot("SeoInfo")]
	public class SeoInfo
	{
		[XmlElement("Title")]
		public string Title { get; set; }

		[XmlElement("Uri")]
		public string Uri { get; set; }

		[XmlElement("UriSegment")]
		public string UriSegment { get; set; }

		[XmlElement("Description")]
		public string Description { get; set; }

		[XmlElement("Keywords")]
		public string Keywords { get; set; }

		[XmlElement("LanguageCode")]
		public string LanguageCode { get; set; }
	}
}
