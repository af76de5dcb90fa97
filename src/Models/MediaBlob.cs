/*
 * Describes where a media item's binary content comes from: an action saying how PathOrUri is to
 * be read, plus the path or URI itself. Instances can be created from values, copied, or converted
 * from the schema-generated BlobContent choice element, whose element name selects the action.
 */
using System;
using EPiServer.Integration.Schemas.Generated_v1;

namespace EPiServer.Integration.Models
{
    internal class MediaBlob
    {
        public MediaBlob()
        { }

        public MediaBlob(MediaBlob source)
        {
            SetAllProperties(source.Action, source.PathOrUri);
        }

        public MediaBlob(MediaBlobAction action, string pathOrUri)
        {
            SetAllProperties(action, pathOrUri);
        }

        internal MediaBlob(BlobContent blobContent)
        {
            // BlobContent keeps the choice as an element-name enum plus one string Item, so the
            // chosen element decides the action and Item supplies the path or URI.
            var action = XsdActionToMediaBlobAction(blobContent.ItemElementName);
            var pathOrUri = blobContent.Item;
            SetAllProperties(action, pathOrUri);
        }

        public virtual MediaBlobAction Action { get; set; }
        public virtual string PathOrUri { get; set; }

        private void SetAllProperties(MediaBlobAction action, string pathOrUri)
        {
            Action = action;
            PathOrUri = pathOrUri;
        }

        /// <summary>
        /// One-to-one translation between the two enums; for example ItemChoiceType.BlobUri becomes
        /// MediaBlobAction.BlobUri.
        /// </summary>
        private static MediaBlobAction XsdActionToMediaBlobAction(ItemChoiceType itemChoiceType)
        {
            switch (itemChoiceType)
            {
                case ItemChoiceType.FileInArchive:
                    return MediaBlobAction.FileInArchive;
                case ItemChoiceType.BlobUri:
                    return MediaBlobAction.BlobUri;
                case ItemChoiceType.ContentUri:
                    return MediaBlobAction.ContentUri;
                case ItemChoiceType.Unchanged:
                    return MediaBlobAction.Unchanged;
                case ItemChoiceType.None:
                    return MediaBlobAction.None;
                // Any generated value without a case here throws instead of falling back to a
                // default action.
                default:
                    string message = $"Class {typeof(MediaBlob).FullName} is inconsistent with generated type {typeof(ItemChoiceType).FullName}.";
                    throw new Exception(message);
            }
        }
    }
}
