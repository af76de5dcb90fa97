/*
 * Models a media type read from the import XML: its name, content type, folder URI and declared
 * properties. One shared visitor deserializes a MediaType element into the generated schema class
 * and turns it into this model, and the copy constructor lets derived types such as
 * RuntimeMediaType start from a parsed instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Integration.Schemas.Generated_v1;
using EPiServer.Integration.StreamingXmlVisitor;

namespace EPiServer.Integration.Models
{
    internal class MediaType
    {
        public virtual string Name { get; set; }

        public virtual string ContentType { get; set; }

        public virtual string ContentFolderUri { get; set; }

        public virtual IList<ContentProperty> ContentProperties { get; set; }

        /// <summary>
        /// Created on first access; the true flag makes creation thread-safe, so every reader
        /// shares one visitor.
        /// </summary>
        private static readonly Lazy<IXmlVisitor> _visitor
            = new Lazy<IXmlVisitor>(() => new MediaTypeXmlVisitor(), true);

        internal static IXmlVisitor XmlVisitor
        {
            get { return _visitor.Value; }
        }

        public MediaType()
        {
            ContentProperties = new List<ContentProperty>();
        }

        public MediaType(MediaType source)
        {
            // The list is copied, so changes to the copy's list don't reach the source, though the
            // ContentProperty items are shared; a null list stays null.
            List<ContentProperty> contentProperties = source.ContentProperties == null
                    ? null
                    : new List<ContentProperty>(source.ContentProperties);

            SetAllProperties(source.Name, source.ContentType, source.ContentFolderUri, contentProperties);
        }

        public MediaType(string name, string contentType,
            string contentFolderUri, IList<ContentProperty> contentProperties)
        {
            SetAllProperties(name, contentType, contentFolderUri, contentProperties);
        }

        internal MediaType(Schemas.Generated_v1.MediaType source)
        {
            List<ContentProperty> contentProperties;

            // A missing ContentProperty array becomes an empty list, so a model built from XML
            // never holds a null list.
            if (source.ContentProperty == null)
            {
                contentProperties = new List<ContentProperty>(0);
            }
            else
            {
                contentProperties = new List<ContentProperty>(source.ContentProperty.Length);
                contentProperties.AddRange(
                    source.ContentProperty.Select((cp) => new ContentProperty(cp)));
            }

            Name = source.name;
            ContentType = source.ContentType;
            ContentFolderUri = source.ContentFolderUri;
            ContentProperties = contentProperties;
        }

        private void SetAllProperties(string name, string contentType,
            string contentFolderUri, IList<ContentProperty> contentProperties)
        {
            Name = name;
            ContentType = contentType;
            ContentFolderUri = contentFolderUri;
            ContentProperties = contentProperties;
        }

        private class MediaTypeXmlVisitor : XmlVisitorProxy
        {
            public MediaTypeXmlVisitor()
                : base(DeserializeXml.Element("MediaType", typeof(Schemas.Generated_v1.MediaType)))
            {
            }

            /// <summary>
            /// The inner visitor yields the generated schema object, which is wrapped in the model
            /// here.
            /// </summary>
            protected override object Translate(object innerResult, IXmlVisitorContext context)
            {
                return new MediaType((Schemas.Generated_v1.MediaType)innerResult);
            }
        }
    }
}
