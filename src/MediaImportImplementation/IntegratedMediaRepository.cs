/*
 * Keeps, per integration id, the writeable media items of one content type between finding or
 * creating them and publishing them. GetWriteable must run for an id before Save, because Save
 * reads that id's cached list and an unknown id throws KeyNotFoundException. Target folders fall
 * back from the item folder to the type folder to the default folder given at construction.
 */
using System;
using System.Collections.Generic;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Web;

namespace EPiServer.Integration.MediaImportImplementation
{
    internal class IntegratedMediaRepository<TMediaData>
        where TMediaData : MediaData
    {
        private readonly IContentRepository _contentRepository;
        private readonly ContentReference _defaultfolder;
        private readonly ContentReference _typefolder;
        /// <summary>
        /// Maps each integration id to the batch from its latest GetWriteable call; a later call
        /// for the same id replaces it.
        /// </summary>
        private readonly Dictionary<string, List<TMediaData>> _media;

        public IntegratedMediaRepository(IContentRepository contentRepository, ContentReference defaultFolder, ContentReference typeFolder)
        {
            _contentRepository = contentRepository;
            _defaultfolder = defaultFolder;
            _typefolder = typeFolder;
            _media = new Dictionary<string, List<TMediaData>>();
        }

        /// <summary>
        /// Integrated media already imported under the id are found below the global assets root
        /// and returned as writeable clones; otherwise, and for types that are not integrated, one
        /// new item is created in the resolved folder.
        /// </summary>
        public IList<TMediaData> GetWriteable(string integrationId, ContentReference folder)
        {
            List<TMediaData> writeable = new List<TMediaData>();
            if (typeof(IIntegratedContent).IsAssignableFrom(typeof(TMediaData)))
            {
                // Every descendant of the global assets root is loaded and checked on each call,
                // and ids match only as exact strings.
                foreach (ContentReference link in _contentRepository.GetDescendents(SiteDefinition.Current.GlobalAssetsRoot))
                {
                    TMediaData existing;
                    // TryGet fails for content of another type, so only items of TMediaData can
                    // match.
                    if (_contentRepository.TryGet(link, out existing) && ((IIntegratedContent)existing).IntegrationId == integrationId)
                    {
                        writeable.Add((TMediaData)existing.CreateWritableClone());
                    }
                }
            }

            if (writeable.Count == 0)
            {
                // The new item gets the resolved folder as its parent but is not stored until
                // Save.
                TMediaData created = _contentRepository.GetDefault<TMediaData>(GetContentFolder(folder));
                IIntegratedContent integrated = created as IIntegratedContent;
                if (integrated != null)
                {
                    integrated.IntegrationId = integrationId;
                }
                writeable.Add(created);
            }

            _media[integrationId] = writeable;
            return writeable;
        }

        public IList<Guid> Save(string integrationId, ContentReference mediaItemFolder)
        {
            List<Guid> savedGuids = new List<Guid>();
            List<TMediaData> cachedMedia = this._media[integrationId];

            for (int i = 0; i < cachedMedia.Count; i++)
            {
                TMediaData content = cachedMedia[i];

                if (content != null)
                {
                    // Each item is published before any move, with NoAccess passed as the required
                    // access level, and its GUID is recorded whether or not a move follows.
                    ContentReference newContentLink = _contentRepository.Save(content, SaveAction.Publish, AccessLevel.NoAccess);
                    savedGuids.Add(content.ContentGuid);

                    // Moving content by checking content folder
                    ContentReference targetMediaItemFolder =
                        GetContentFolder(mediaItemFolder);

                    // One resolved folder applies to the whole batch, so existing items found
                    // elsewhere are moved into it after saving.
                    if (content.ParentLink != targetMediaItemFolder)
                    {
                        _contentRepository.Move(newContentLink, targetMediaItemFolder, EPiServer.Security.AccessLevel.NoAccess, EPiServer.Security.AccessLevel.NoAccess);
                    }
                }
            }

            return savedGuids;
        }

        /// <summary>
        /// With an empty item folder and a type folder set, the type folder is returned; with all
        /// three empty, the empty reference is returned.
        /// </summary>
        private ContentReference GetContentFolder(ContentReference mediaItemFolder)
        {
            ContentReference targetContentFolder = ContentReference.EmptyReference;

            if (!ContentReference.IsNullOrEmpty(mediaItemFolder))
            {
                targetContentFolder = mediaItemFolder;
            }
            else if (!ContentReference.IsNullOrEmpty(_typefolder))
            {
                targetContentFolder = _typefolder;

            }
            else if (!ContentReference.IsNullOrEmpty(_defaultfolder))
            {
                targetContentFolder = _defaultfolder;
            }
            return targetContentFolder;
        }
    }
}
