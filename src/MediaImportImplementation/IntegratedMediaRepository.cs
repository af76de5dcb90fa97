using System;
using System.Collections.Generic;
using EPiServer.Commerce.Catalog.ContentTypes;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;

namespace EPiServer.Integration.MediaImportImplementation
{
    /// <summary>
    /// Caches writeable media per integration id and saves them into the resolved folder.
    /// </summary>
    internal class IntegratedMediaRepository<TMediaData>
        where TMediaData : MediaData
    {
        private readonly IContentRepository _contentRepository;
        private readonly ContentReference _defaultfolder;
        private readonly ContentReference _typefolder;
        private readonly Dictionary<string, List<TMediaData>> _media;

        public IList<Guid> Save(string integrationId, ContentReference mediaItemFolder)
        {
            List<Guid> savedGuids = new List<Guid>();
            // Throws if GetWriteable was not called first for this id.
            List<TMediaData> cachedMedia = this._media[integrationId];

            for (int i = 0; i < cachedMedia.Count; i++)
            {
                TMediaData content = cachedMedia[i];

                // Null slots are skipped, so the returned GUIDs can be fewer than the batch.
                if (content != null)
                {
                    ContentReference newContentLink = _contentRepository.Save(content, SaveAction.Publish, AccessLevel.NoAccess);
                    savedGuids.Add(content.ContentGuid);

                    // Moving content by checking content folder
                    ContentReference targetMediaItemFolder =
                        GetContentFolder(mediaItemFolder);

                    // Items outside the target folder are moved after saving, with access checks
                    // off.
                    if (content.ParentLink != targetMediaItemFolder)
                    {
                        _contentRepository.Move(newContentLink, targetMediaItemFolder, EPiServer.Security.AccessLevel.NoAccess, EPiServer.Security.AccessLevel.NoAccess);
                    }
                }
            }

            return savedGuids;
        }

        private ContentReference GetContentFolder(ContentReference mediaItemFolder)
        {
            // Folder priority: the item's own, then the type's, then the default; if all are
            // empty, EmptyReference.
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
