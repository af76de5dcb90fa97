/*
 * Runs the processing side of a media import on top of the validator base: it resolves target
 * folders, warns about media types, and for each media item writes content fields and the binary,
 * then links the saved items to catalog entries and nodes. ProcessMedia goes through
 * RuntimeMediaType.ProcessMediaTyped, which calls a reflected delegate back into
 * ProcessMedia<TMediaData>, so the runtime content type becomes the generic argument. Content is
 * found or created through a cached IntegratedMediaRepository, and the GUIDs it saves drive the
 * catalog asset rows. Folders named by slash-separated URIs are created on demand below the global
 * assets root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.Core.Html.StringParsing;
using EPiServer.DataAccess;
using EPiServer.Framework.Blobs;
using EPiServer.Integration.Models;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Data.Provider;

namespace EPiServer.Integration.MediaImportImplementation
{
    internal class ImportProcessor : ImportValidator
    {
        private readonly ContentReference _mediaRootFolder;
        private readonly Messages _messages;
        private readonly IStreamSource _streams;
        private readonly BlobFactory _blobFactory;
        private readonly IContentRepository _contentRepository;
        private readonly ICatalogSystem _catalogSystem;
        /// <summary>
        /// Holds the repository for the generic type last processed, typed as object because the
        /// type argument changes between calls; it is reused only while the same TMediaData comes
        /// again, so it keeps the default and type folders in effect when it was built.
        /// </summary>
        private object _currentMediaRepository;
        /// <summary>
        /// Starts at the global assets root and is replaced by SetContentFolderUri; a new value
        /// does not reach a repository that is already cached.
        /// </summary>
        private ContentReference _mediaDefaultFolder;

        public ImportProcessor(
            Messages messages, IStreamSource streams, BlobFactory blobFactory,
            IContentRepository contentRepository, ICatalogSystem catalogSystem)
            : base(messages, streams, true)
        {
            _messages = messages;
            _streams = streams;
            _blobFactory = blobFactory;
            _contentRepository = contentRepository;
            _catalogSystem = catalogSystem;
            _currentMediaRepository = null;
            // Every folder URI below is resolved under this root, which never changes after
            // construction.
            _mediaRootFolder = SiteDefinition.Current.GlobalAssetsRoot;
            _mediaDefaultFolder = SiteDefinition.Current.GlobalAssetsRoot;
        }

        public override void SetContentFolderUri(
            Integration.StreamingXmlVisitor.IXmlContent contentFolderUriContent)
        {
            base.SetContentFolderUri(contentFolderUriContent);

            // A null or empty URI keeps the current default folder; a URI of only slashes such as
            // "/" resolves to the empty reference, which then becomes the default.
            if (!String.IsNullOrEmpty((string)contentFolderUriContent.Result))
            {
                this._mediaDefaultFolder = GetOrCreateContentFolder((string)contentFolderUriContent.Result);
            }
        }

        public override RuntimeMediaType ProcessMediaType(
            Integration.StreamingXmlVisitor.IXmlContent mediaTypeContent)
        {
            RuntimeMediaType mediaType = base.ProcessMediaType(mediaTypeContent);

            // Such types are still imported, but the repository can't match earlier imports by
            // integration id for them, so each import creates a new item.
            if (!typeof(IIntegratedContent).IsAssignableFrom(mediaType.RuntimeType))
            {
                _messages.AddNonIntegratedContentWarning(mediaType);
            }

            // Declared properties without a registered setter on the runtime type are reported
            // once here; values for them are skipped later with a warning per item.
            IEnumerable<ContentProperty> notFoundProperties = mediaType.ContentProperties.Where(
                cp => !mediaType.HasProperty(cp.Name));

            foreach (ContentProperty cp in notFoundProperties)
            {
                _messages.AddContentPropertyNotFoundWarning(mediaType, cp.Name);
            }

            _messages.AddMediaTypeInfo(mediaType);

            return mediaType;
        }

        public override RuntimeMediaType ProcessMedia(
            Integration.StreamingXmlVisitor.IXmlContent mediaContent)
        {
            RuntimeMediaType mediaType = base.ProcessMedia(mediaContent);
            // The media type's delegate calls ProcessMedia<TMediaData> with its runtime type as
            // the type argument.
            mediaType.ProcessMediaTyped(this, (Media)mediaContent.Result);
            return mediaType;
        }

        private void ProcessMedia<TMediaData>(RuntimeMediaType mediaType, Media media)
            where TMediaData : MediaData
        {
            // Content is saved first because the catalog associations need the GUIDs of the saved
            // items.
            IList<Guid> saveIds = ProcessMediaContent<TMediaData>(mediaType, media);
            ProcessMediaAssociations(mediaType, media, saveIds);
        }

        private IList<Guid> ProcessMediaContent<TMediaData>(RuntimeMediaType mediaType, Media media)
            where TMediaData : MediaData
        {
            // The cast gives null when the cached repository was built for another generic type,
            // which forces a new one below.
            IntegratedMediaRepository<TMediaData> cachedRepository
                = _currentMediaRepository as IntegratedMediaRepository<TMediaData>;

            if (cachedRepository == null)
            {
                ContentReference typeFolder = GetOrCreateContentFolder(mediaType.ContentFolderUri);

                cachedRepository = new IntegratedMediaRepository<TMediaData>(
                        _contentRepository, _mediaDefaultFolder, typeFolder);

                this._currentMediaRepository = cachedRepository;
            }

            // An empty item folder URI gives the empty reference, and the repository then falls
            // back to its type folder and then its default folder.
            ContentReference mediaFolder = this.GetOrCreateContentFolder(media.ContentFolderUri);
            // Several items come back when earlier imports with the same integration id exist, so
            // every value below is applied to each of them.
            IList<TMediaData> mediaBatch = cachedRepository.GetWriteable(media.IntegrationId, mediaFolder);

            foreach (PropertyValue pv in media.PropertyValues)
            {
                // Names match exactly and case-sensitively; the compiled setter casts the value,
                // so a value of a mismatched type fails at this call.
                if (mediaType.HasProperty(pv.Name))
                {
                    foreach (TMediaData mappedmedia in mediaBatch)
                    {
                        mediaType.SetProperty(pv.Name, mappedmedia, pv.Value);
                    }
                }
                else
                {
                    _messages.AddContentPropertyNotFoundWarning(mediaType, pv.Name);
                }
            }

            foreach (TMediaData mediaData in mediaBatch)
            {
                EditBinaryContent(mediaData, media);
            }

            // Save publishes each item, moves it to the resolved folder when needed and returns
            // the GUIDs in batch order.
            return cachedRepository.Save(media.IntegrationId, mediaFolder);
        }

        private void EditBinaryContent(MediaData media, Media source)
        {
            // The name is set before the blob is handled, so every action, Unchanged included,
            // renames the item.
            media.Name = source.Name;

            switch (source.Blob.Action)
            {
                case MediaBlobAction.FileInArchive:
                    AddBlobFromStream(media, source);
                    break;

                case MediaBlobAction.BlobUri:
                    AddBlobByBlobUri(media, source);
                    break;

                case MediaBlobAction.ContentUri:
                    AddBlobByContentUri(media, source);
                    break;

                case MediaBlobAction.None:
                    // None clears any existing binary, while Unchanged keeps whatever the item
                    // already holds.
                    media.BinaryData = null;
                    break;

                case MediaBlobAction.Unchanged:
                    // do nothing
                    break;

                default:
                    // Any action outside the five handled values stops this item's import with an
                    // exception.
                    throw new Exception("internal error: unexpected media blob action");
            }
        }

        private void AddBlobFromStream(MediaData media, Integration.Models.Media source)
        {
            string path = source.Blob.PathOrUri;
            string extension;

            // An explicit extension goes through the base class check; only without one is it
            // taken from the archive path, so "img/a.jpg" gives ".jpg" and "img/a" gives ".blob".
            if (source.FileExtension != null)
            {
                extension = this.TryGetValidFileExtension(source.FileExtension);
            }
            else
            {
                extension = Path.GetExtension(path);
                if (string.IsNullOrEmpty(extension))
                {
                    extension = ".blob";
                }
            }

            // The blob is created in the item's own binary container before the archive stream is
            // written into it; the stream is disposed once written.
            Blob blob = _blobFactory.CreateBlob(media.BinaryDataContainer, extension);

            using (Stream stream = _streams.GetStream(path))
            {
                blob.Write(stream);
            }

            media.BinaryData = blob;
        }

        private void AddBlobByBlobUri(MediaData media, Media source)
        {
            // The Uri constructor throws on a relative or malformed string, so this action needs
            // an absolute blob URI.
            var blobUri = new Uri(source.Blob.PathOrUri);
            // The item is pointed at an existing blob; nothing is written here.
            var blob = _blobFactory.GetBlob(blobUri);

            media.BinaryData = blob;
        }

        private void AddBlobByContentUri(MediaData media, Media source)
        {
            Blob newBlob;
            MediaData sourceMedia;
            var contentUri = source.Blob.PathOrUri;
            // The string is read as a permanent link; a URI that maps to no content gives the
            // empty reference.
            var contentReference = PermanentLinkUtility.GetContentReference(new UrlBuilder(contentUri));
            // A missing target or one that isn't media is not fatal: a warning is added and the
            // item's binary is cleared.
            if (contentReference.Equals(ContentReference.EmptyReference) ||
                !this._contentRepository.TryGet(contentReference, out sourceMedia))
            {
                _messages.AddInvalidContentUriWarning(contentUri);
                newBlob = null;
            }
            else
            {
                newBlob = sourceMedia.BinaryData;
            }

            media.BinaryData = newBlob;
        }

        private void ProcessMediaAssociations(
            RuntimeMediaType mediaType, Media media, IList<Guid> contentGuids)
        {
            // The transaction scope is opened only when at least one entry or node mapping exists.
            if (media.CatalogEntryMappings.Count > 0 || media.CatalogNodeMappings.Count > 0)
            {
                using (var scope = new TransactionScope())
                {
                    foreach (CatalogMapping mapping in media.CatalogEntryMappings)
                    {
                        UpdateEntryMappings(mediaType, contentGuids, mapping);
                    }

                    foreach (CatalogMapping mapping in media.CatalogNodeMappings)
                    {
                        UpdateNodeMappings(mediaType, contentGuids, mapping);
                    }

                    // Complete is reached only after all mappings ran, so an exception from any
                    // mapping leaves the scope uncompleted when it is disposed.
                    scope.Complete();
                }
            }
        }

        private void UpdateEntryMappings(
            RuntimeMediaType mediaType, IList<Guid> contentGuids, CatalogMapping mapping)
        {
            // The response group is fixed at ItemAssets; GetCatalogEntryDto is called with it.
            const CatalogEntryResponseGroup.ResponseGroup responseGroup = CatalogEntryResponseGroup.ResponseGroup.ItemAssets;

            CatalogEntryDto entries = _catalogSystem.GetCatalogEntryDto(mapping.Code, new CatalogEntryResponseGroup(responseGroup));

            // A missing entry only adds a warning; the saved content and the other mappings are
            // kept.
            if (entries.CatalogEntry.Count == 0)
            {
                _messages.AddCatalogEntryNotFoundWarning(mapping.Code);
                return;
            }

            // Single throws when the code matches more than one entry.
            CatalogEntryDto.CatalogEntryRow entry = entries.CatalogEntry.Single();

            // here: update existing assets, if any
            string typeName = mediaType.RuntimeType.FullName.ToLowerInvariant();
            // Only rows whose asset key parses as a GUID from this batch are touched; rows for
            // other assets stay as they are.
            var integratedMedia = new HashSet<Guid>(contentGuids);
            // GUIDs left in this set after the loop have no row yet; with saved {A, B} and rows
            // for A and C, A is updated, C is left alone and B is added.
            var added = new HashSet<Guid>(contentGuids);

            foreach (CatalogEntryDto.CatalogItemAssetRow itemAssetRow in entries.CatalogItemAsset)
            {
                Guid assetKey;
                if (Guid.TryParse(itemAssetRow.AssetKey, out assetKey) &&
                    integratedMedia.Contains(assetKey))
                {
                    added.Remove(assetKey);
                    // The asset type is the lowercase full name of the runtime type and is
                    // rewritten on each import.
                    itemAssetRow.AssetType = typeName;

                    // Group name and sort order change only when the mapping gives them, so
                    // omitted values keep the row's current ones.
                    if (mapping.GroupName != null) {
                        itemAssetRow.GroupName = mapping.GroupName;
                    }

                    if (mapping.SortOrder.HasValue) {
                        itemAssetRow.SortOrder = mapping.SortOrder.Value;
                    }
                }
            }

            // here: add missing assets
            foreach (Guid assetKey in added)
            {
                // New rows take the mapping's group name as given, null included, and sort order 0
                // when none is given; the key is written in hyphenated "D" format.
                entries.CatalogItemAsset.AddCatalogItemAssetRow(
                    0, entry, typeName, assetKey.ToString("D"), mapping.GroupName, mapping.SortOrder ?? 0);
            }

            // All updates and additions for this entry are written in one save.
            _catalogSystem.SaveCatalogEntry(entries);
        }

        /// <summary>
        /// Mirrors UpdateEntryMappings on catalog node asset rows, with the node looked up by code.
        /// </summary>
        private void UpdateNodeMappings(
            RuntimeMediaType mediaType, IList<Guid> contentGuids, CatalogMapping mapping)
        {
            const CatalogNodeResponseGroup.ResponseGroup responseGroup = CatalogNodeResponseGroup.ResponseGroup.ItemAssets;

            CatalogNodeDto nodes = _catalogSystem.GetCatalogNodeDto(mapping.Code, new CatalogNodeResponseGroup(responseGroup));

            if (nodes.CatalogNode.Count == 0)
            {
                _messages.AddCatalogNodeNotFoundWarning(mapping.Code);
                return;
            }

            // As with entries, a code that matches several nodes makes Single throw.
            CatalogNodeDto.CatalogNodeRow node = nodes.CatalogNode.Single();

            // here: update existing assets, if any
            string typeName = mediaType.RuntimeType.FullName.ToLowerInvariant();
            var integratedMedia = new HashSet<Guid>(contentGuids);
            var added = new HashSet<Guid>(contentGuids);
            foreach (CatalogNodeDto.CatalogItemAssetRow itemAssetRow in nodes.CatalogItemAsset)
            {
                Guid assetKey;
                if (Guid.TryParse(itemAssetRow.AssetKey, out assetKey) &&
                    integratedMedia.Contains(assetKey))
                {
                    added.Remove(assetKey);
                    itemAssetRow.AssetType = typeName;

                    if (mapping.GroupName != null) {
                        itemAssetRow.GroupName = mapping.GroupName;
                    }

                    if (mapping.SortOrder.HasValue) {
                        itemAssetRow.SortOrder = mapping.SortOrder.Value;
                    }
                }
            }

            // here: add missing assets
            foreach (Guid assetKey in added)
            {
                // This overload takes the node row first, where the entry overload takes it
                // second.
                nodes.CatalogItemAsset.AddCatalogItemAssetRow(
                    node, 0, typeName, assetKey.ToString("D"), mapping.GroupName, mapping.SortOrder ?? 0);
            }

            _catalogSystem.SaveCatalogNode(nodes);
        }

        /// <summary>
        /// CreateProcessMediaDelegateFor finds this method by name, so renaming it, changing its
        /// signature or adding an overload breaks delegate creation at run time.
        /// </summary>
        private static void ProcessMediaTyped<TMediaData>(ImportProcessor instance, RuntimeMediaType mediaType, Media media)
            where TMediaData : MediaData
        {
            instance.ProcessMedia<TMediaData>(mediaType, media);
        }

        /// <summary>
        /// Builds a delegate for one closed version of ProcessMediaTyped; MakeGenericMethod throws
        /// when runtimeType does not derive from MediaData.
        /// </summary>
        public static ProcessMediaTypedDelegate CreateProcessMediaDelegateFor(Type runtimeType)
        {
            const System.Reflection.BindingFlags flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static;

            System.Reflection.MethodInfo definition = typeof(ImportProcessor).GetMethod("ProcessMediaTyped", flags);
            System.Reflection.MethodInfo constructed = definition.MakeGenericMethod(runtimeType);
            return (ProcessMediaTypedDelegate)constructed.CreateDelegate(typeof(ProcessMediaTypedDelegate));
        }

        /// <summary>
        /// Its parameter list must match ProcessMediaTyped exactly, or CreateDelegate throws.
        /// </summary>
        public delegate void ProcessMediaTypedDelegate(
            ImportProcessor instance, RuntimeMediaType mediaType, Media media);

        private ContentReference GetOrCreateContentFolder(string contentFolderUri)
        {
            var resultContentReference = ContentReference.EmptyReference;

            // The empty reference returned here is treated as unset by the repository, which then
            // falls back to another folder.
            if (string.IsNullOrEmpty(contentFolderUri))
            {
                return resultContentReference;
            }

            // Each segment is looked up by exact name under the previous one and created if
            // absent; "a/b" gives root/a/b. Empty segments, as from "a//b", are left out.
            List<string> contentFolderUriSegments = contentFolderUri.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            List<ContentReference> folders = new List<ContentReference>();
            ContentReference parent = this._mediaRootFolder;

            for (int i = 0; i < contentFolderUriSegments.Count; i++)
            {
                if (i > 0)
                {
                    // Each later segment is looked up under the folder found or created for the
                    // segment before it.
                    parent = folders[i - 1];
                }

                string currentSegment = contentFolderUriSegments[i];
                ContentReference currentParent = null;
                // The first child whose name matches exactly is used, so a difference in case
                // creates a new sibling folder.
                ContentAssetFolder currentFolder = this._contentRepository.GetChildren<ContentAssetFolder>(parent)
                    .FirstOrDefault(x => x.Name == currentSegment);

                if (currentFolder == null)
                {
                    ContentAssetFolder newFolder = this._contentRepository.GetDefault<ContentAssetFolder>(parent);
                    newFolder.Name = currentSegment;
                    // A new folder is published at once, with NoAccess passed as the required
                    // access level.
                    currentParent = this._contentRepository.Save(newFolder, SaveAction.Publish, AccessLevel.NoAccess);
                }
                else
                {
                    currentParent = currentFolder.ContentLink;
                }

                // Keep track of the last added folder.
                folders.Add(currentParent);
            }

            // A URI of only slashes leaves no segments, so the empty reference is returned.
            if (folders.Count > 0)
            {
                resultContentReference = folders.Last();
            }

            return resultContentReference;
        }
    }
}
