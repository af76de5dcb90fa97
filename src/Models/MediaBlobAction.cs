/*
 * Names the same five members as the generated ItemChoiceType but in another order, so values must
 * be mapped by name, not cast numerically.
 */
using EPiServer.Core;
using EPiServer.Core.Transfer;
using EPiServer.Framework.Localization;
using EPiServer.Integration.StreamingXmlVisitor;
using ItemChoiceType = EPiServer.Integration.Schemas.Generated_v1.ItemChoiceType;

namespace EPiServer.Integration.Models
{
    #region Model / Common

    internal enum MediaBlobAction
    {
        FileInArchive,

        BlobUri,

        ContentUri,

        Unchanged,

        None,
    }    

    #endregion
}
