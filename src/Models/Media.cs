/*
 * Holds one media item read from import or sync XML, with its blob, typed property values and
 * mappings to catalog entries and nodes. A lazily created visitor deserializes each Media XML
 * element into the generated schema type and passes it to the internal constructor. That
 * constructor converts each nested item into a model object and reads the media type name from an
 * ancestor attribute. All constructors finish in SetAllProperties. CopyList turns a null or empty
 * source list into a new empty list, so the lists built by the copying constructors are never
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Integration.Schemas.Generated_v1;
using EPiServer.Integration.StreamingXmlVisitor;
using Media = EPiServer.Integration.Schemas.Generated_v1.Media;

namespace EPiServer.Integration.Models
{
    internal class Media
    {
        /// <summary>
        /// Created on first use with thread-safe initialization, then shared by every caller of
        /// XmlVisitor.
        /// </summary>
        private static readonly Lazy<IXmlVisitor> _visitor = new Lazy<IXmlVisitor>(() => new MediaXmlVisitor(), true);
        private static readonly Schemas.Generated_v1.PropertyValue[] _noPropertyValues = Enumerable.Empty<Schemas.Generated_v1.PropertyValue>() as Schemas.Generated_v1.PropertyValue[] ?? new Schemas.Generated_v1.PropertyValue[0];
        private static readonly Schemas.Generated_v1.CatalogMapping[] _noCatalogMappings = Enumerable.Empty<Schemas.Generated_v1.CatalogMapping>() as Schemas.Generated_v1.CatalogMapping[] ?? new Schemas.Generated_v1.CatalogMapping[0];

        /// <summary>
        /// Starts with empty lists so items can be added directly; the string fields and Blob stay
        /// null.
        /// </summary>
        public Media()
        {
            PropertyValues = new List<PropertyValue>();
            CatalogEntryMappings = new List<CatalogMapping>();
            CatalogNodeMappings = new List<CatalogMapping>();
        }

        /// <summary>
        /// Copy constructor: the blob, where set, and every list item are copied, so changes to the
        /// copy do not reach the source lists.
        /// </summary>
        public Media(Media source)
        {
            MediaBlob blobCopy = source.Blob == null ? null : new MediaBlob(source.Blob);
            var propertyValues = CopyList(source.PropertyValues, p => new PropertyValue(p));
            var catalogEntryMappings = CopyList(source.CatalogEntryMappings, e => new CatalogMapping(e));
            var catalogNodeMappings = CopyList(source.CatalogNodeMappings, e => new CatalogMapping(e));

            SetAllProperties(source.MediaTypeName, source.IntegrationId, source.Name, blobCopy, source.ContentFolderUri, source.FileExtension, propertyValues, catalogEntryMappings, catalogNodeMappings);
        }

        /// <summary>
        /// Stores the given blob and lists as they are without copying, so the caller's lists
        /// remain shared with this instance.
        /// </summary>
        public Media(string mediaTypeName, string integrationId, string name, MediaBlob blob, string contentFolderUri,
                     string fileExtension, IList<PropertyValue> propertyValues, IList<CatalogMapping> catalogEntryMappings,
                     IList<CatalogMapping> catalogNodeMappings)
        {
            SetAllProperties(mediaTypeName, integrationId, name, blob, contentFolderUri, fileExtension, propertyValues, catalogEntryMappings, catalogNodeMappings);
        }

        internal Media(Schemas.Generated_v1.Media source, IXmlVisitorContext context)
        {
            // Here a blob is always built from the schema content, whereas the copy constructor
            // keeps a null blob as null.
            MediaBlob blobCopy = new MediaBlob(source.BlobContent);
            var propertyValues = CopyList(source.Properties, p => new PropertyValue(p));
            var catalogEntryMappings = CopyList(source.CatalogEntries, e => new CatalogMapping(e));
            var catalogNodeMappings = CopyList(source.CatalogNodes, e => new CatalogMapping(e));

            // The media type name comes from the mediaTypeName attribute of an ancestor element
            // (index 0) via the visitor context, not from the schema object.
            SetAllProperties(context.GetAncestorAttribute(0, "mediaTypeName"), source.IntegrationId, source.Name,
                             blobCopy, source.ContentFolderUri, source.FileExtension, propertyValues, catalogEntryMappings, catalogNodeMappings);
        }

        public virtual string MediaTypeName { get; set; }

        public virtual string IntegrationId { get; set; }

        public virtual string Name { get; set; }

        public virtual MediaBlob Blob { get; set; }

        public virtual string ContentFolderUri { get; set; }

        public virtual string FileExtension { get; set; }

        public virtual IList<PropertyValue> PropertyValues { get; set; }

        public virtual IList<CatalogMapping> CatalogEntryMappings { get; set; }

        public virtual IList<CatalogMapping> CatalogNodeMappings { get; set; }

        private void SetAllProperties(string mediaTypeName, string integrationId, string name, MediaBlob blob, string contentFolderUri,
             string fileExtension, IList<PropertyValue> propertyValues, IList<CatalogMapping> catalogEntryMappings, IList<CatalogMapping> catalogNodeMappings)
        {
            MediaTypeName = mediaTypeName;
            IntegrationId = integrationId;
            Name = name;
            Blob = blob;
            ContentFolderUri = contentFolderUri;
            FileExtension = fileExtension;
            PropertyValues = propertyValues;
            CatalogEntryMappings = catalogEntryMappings;
            CatalogNodeMappings = catalogNodeMappings;
        }

        /// <summary>
        /// Null and empty sources both give a new empty list. Otherwise the list is presized to the
        /// source count and filled in source order: a source of 3 items gives a 3-item list of
        /// converted copies.
        /// </summary>
        private List<TResult> CopyList<TSource, TResult>(IList<TSource> source, Func<TSource, TResult> conversion)
        {
            List<TResult> result;

            if (source == null || source.Count == 0)
            {
                result = new List<TResult>(0);
            }
            else
            {
                result = new List<TResult>(source.Count);
                result.AddRange(source.Select(conversion));
            }

            return result;
        }

        /// <summary>
        /// Entry point for streaming readers; every call returns the same visitor instance.
        /// </summary>
        internal static IXmlVisitor XmlVisitor { get { return _visitor.Value; } }

        /// <summary>
        /// A visitor that will create Media objects from the structured xml-serialize Media data found in Import and Sync processes.
        /// </summary>
        private class MediaXmlVisitor : XmlVisitorProxy
        {
            /// <summary>
            /// Wraps a deserializer for elements named Media, so the proxy first yields a schema
            /// Media object.
            /// </summary>
            public MediaXmlVisitor()
                : base(DeserializeXml.Element("Media", typeof(Schemas.Generated_v1.Media)))
            {
            }

            /// <summary>
            /// The proxy hands over that deserialized object; the cast relies on the inner visitor
            /// producing a schema Media.
            /// </summary>
            protected override object Translate(object innerResult, IXmlVisitorContext context)
            {
                return new Media((Schemas.Generated_v1.Media)innerResult, context);
            }
        }
    }
}
