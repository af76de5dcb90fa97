/*
 * Declares the contracts media import relies on: a disposable source that hands out streams by
 * path, and an importer that turns visited XML content into runtime media types.
 */
using System;
using System.IO;
using EPiServer.Integration.StreamingXmlVisitor;
using FileInfo = System.IO.FileInfo;
using MetaField = Mediachase.MetaDataPlus.Configurator.MetaField;
using MetaFieldType = Mediachase.MetaDataPlus.MetaFieldType;

namespace EPiServer.Integration.MediaImportImplementation
{
    #region MediaImporter

    /// <summary>
    /// Disposable, so whoever holds a source must dispose it when finished.
    /// </summary>
    internal interface IStreamSource : IDisposable
    {
        Boolean CanGetStream(String path);

        Stream GetStream(String path);

        Boolean TryGetStream(String path, out Stream stream);
    }

    internal interface IMediaImporter
    {
        void SetContentFolderUri(IXmlContent contentFolderUriContent);

        RuntimeMediaType ProcessMediaType(IXmlContent mediaTypeContent);

        RuntimeMediaType ProcessMedia(IXmlContent mediaContent);
    }    
    #endregion
}
