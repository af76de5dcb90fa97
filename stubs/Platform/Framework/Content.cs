// Stand-in for the host platform's content model and content repository: in-memory content items, folders and media.
namespace EPiServer.Core
{
    using System;
    using EPiServer.Commerce.Catalog.ContentTypes;
    using EPiServer.Framework.Blobs;

    /// <summary>
    /// The platform's IContent also has ContentTypeID and IsDeleted; this stub declares only these
    /// four members.
    /// </summary>
    public interface IContent
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        ContentReference ParentLink { get; set; }
        Guid ContentGuid { get; set; }
    }

    public abstract class ContentBase : IContent
    {
        public string Name { get; set; }
        public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;
        public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;
        public Guid ContentGuid { get; set; }

        /// <summary>
        /// A shallow MemberwiseClone, so reference members such as BinaryData are shared between
        /// the copy and the original.
        /// </summary>
        public virtual object CreateWritableClone() => MemberwiseClone();
    }

    public class PageData : ContentBase
    {
    }

    public class ContentFolder : ContentBase
    {
    }

    public class ContentAssetFolder : ContentFolder
    {
    }

    public abstract class MediaData : ContentBase
    {
        public Blob BinaryData { get; set; }

        // The blob container of this item, derived from its GUID.
        public Uri BinaryDataContainer => new Uri($"{Blob.Scheme}://default/{ContentGuid:N}/");
    }

    // A media type for imports; named in import files as "EPiServer.Core.ImageFile, Platform.Stubs".
    public class ImageFile : MediaData, IIntegratedContent
    {
        public string IntegrationId { get; set; }
        public string Copyright { get; set; }
        public int Width { get; set; }
        public long Size { get; set; }
        public bool IsPublic { get; set; }
        public Guid SourceId { get; set; }
    }
}

namespace EPiServer.Commerce.Catalog.ContentTypes
{
    // Content that carries the id of the external system's item it was imported from.
    public interface IIntegratedContent
    {
        string IntegrationId { get; set; }
    }
}

namespace EPiServer.DataAccess
{
    public enum SaveAction
    {
        Default,
        Save,
        CheckIn,
        Publish
    }
}

namespace EPiServer.Security
{
    public enum AccessLevel
    {
        NoAccess = 0,
        Read = 1,
        Create = 2,
        Edit = 4,
        Delete = 8,
        Publish = 16,
        Administer = 32,
        FullAccess = 63
    }
}

namespace EPiServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using EPiServer.Core;
    using EPiServer.DataAccess;
    using EPiServer.Security;

    public interface IContentLoader
    {
        bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent;
        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent;
        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
    }

    public interface IContentRepository : IContentLoader
    {
        T GetDefault<T>(ContentReference parentLink) where T : IContent;
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
        ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess);
    }

    // One store per application domain; items are stored and handed out as copies.
    public class InMemoryContentRepository : IContentRepository
    {
        private static readonly Dictionary<int, ContentBase> Items = new Dictionary<int, ContentBase>();
        private static int _lastId;

        private static T Copy<T>(ContentBase c) => (T)c.CreateWritableClone();

        /// <summary>
        /// Returns a writable copy, unlike the platform, where loaded content is read-only until
        /// CreateWritableClone is called.
        /// </summary>
        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContent
        {
            lock (Items)
            {
                if (contentLink != null && Items.TryGetValue(contentLink.ID, out var item) && item is T)
                {
                    content = Copy<T>(item);
                    return true;
                }
            }
            content = default(T);
            return false;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent
        {
            lock (Items)
            {
                return Items.Values.Where(c => c.ParentLink == contentLink && c is T).OrderBy(c => c.ContentLink.ID).Select(Copy<T>).ToList();
            }
        }

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink)
        {
            var result = new List<ContentReference>();
            lock (Items)
            {
                for (var parents = new List<ContentReference> { contentLink }; parents.Count > 0;)
                {
                    parents = Items.Values.Where(c => parents.Contains(c.ParentLink)).OrderBy(c => c.ContentLink.ID).Select(c => c.ContentLink).ToList();
                    result.AddRange(parents);
                }
            }
            return result;
        }

        public T GetDefault<T>(ContentReference parentLink) where T : IContent
        {
            var content = Activator.CreateInstance<T>();
            content.ParentLink = parentLink;
            content.ContentGuid = Guid.NewGuid();
            return content;
        }

        /// <summary>
        /// The SaveAction and AccessLevel arguments are ignored, so no access check, versioning or
        /// publish step happens; the platform checks the required access and handles each action.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            if (!(content is ContentBase item))
            {
                throw new NotSupportedException("Only ContentBase content can be stored: " + content?.GetType());
            }
            lock (Items)
            {
                if (item.ContentGuid == Guid.Empty)
                {
                    item.ContentGuid = Guid.NewGuid();
                }
                if (ContentReference.IsNullOrEmpty(item.ContentLink))
                {
                    do
                    {
                        _lastId++;
                    }
                    while (Items.ContainsKey(_lastId));
                    item.ContentLink = new ContentReference(_lastId);
                }
                Items[item.ContentLink.ID] = (ContentBase)item.CreateWritableClone();
                return item.ContentLink;
            }
        }

        /// <summary>
        /// Both access levels are ignored, so no access check is done, and the stored item itself
        /// is changed. The only checks are that the two ids exist.
        /// </summary>
        public ContentReference Move(ContentReference contentLink, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess)
        {
            lock (Items)
            {
                if (!Items.TryGetValue(contentLink.ID, out var item))
                {
                    throw new ArgumentException("Content not found: " + contentLink, nameof(contentLink));
                }
                if (!Items.ContainsKey(destination.ID))
                {
                    throw new ArgumentException("Destination not found: " + destination, nameof(destination));
                }
                item.ParentLink = destination;
                return contentLink;
            }
        }

        // The content whose ContentGuid is the given one, or the empty reference.
        internal static ContentReference Find(Guid contentGuid)
        {
            lock (Items)
            {
                return Items.Values.FirstOrDefault(c => c.ContentGuid == contentGuid)?.ContentLink ?? ContentReference.EmptyReference;
            }
        }
    }
}
