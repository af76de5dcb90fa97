/*
 * Each constant is a route name; all fifteen values are distinct and end in "V1". A route stored
 * under one of these names can only be found again by the same string, so changing a value changes
 * what every lookup must use.
 */
namespace EPiServer.Integration.Security
{
    /// <summary>
    /// Names of the version 1 routes of the entry relation and item asset controllers.
    /// </summary>
    public static class RouteNamesV1
    {
        public const string GetEntryRelations = "GetEntryRelationsV1";
        public const string GetEntryRelation = "GetEntryRelationV1";
        /// <summary>
        /// The constant name and its value differ here: PostCatalogRelation holds
        /// "PostCatalogEntryRelationV1".
        /// </summary>
        public const string PostCatalogRelation = "PostCatalogEntryRelationV1";
        public const string UpdateCatalogEntryRelation = "UpdateCatalogEntryRelationV1";
        public const string DeleteCatalogEntryRelation = "DeleteCatalogEntryRelationV1";
        /// <summary>
        /// The item asset names come in two parallel sets of five, one for entries and one for
        /// nodes.
        /// </summary>
        public const string GetCatalogEntryItemAssets = "GetCatalogEntryItemAssetsV1";
        public const string GetCatalogEntryItemAsset = "GetCatalogEntryItemAssetV1";
        public const string PostCatalogEntryItemAsset = "PostCatalogEntryItemAssetV1";
        public const string UpdateCatalogEntryItemAsset = "UpdateCatalogEntryItemAssetV1";
        public const string DeleteCatalogEntryItemAsset = "DeleteCatalogEntryItemAssetV1";
        public const string GetCatalogNodeItemAssets = "GetCatalogNodeItemAssetsV1";
        public const string GetCatalogNodeItemAsset = "GetCatalogNodeItemAssetV1";
        public const string PostCatalogNodeItemAsset = "PostCatalogNodeItemAssetV1";
        public const string UpdateCatalogNodeItemAsset = "UpdateCatalogNodeItemAssetV1";
        public const string DeleteCatalogNodeItemAsset = "DeleteCatalogNodeItemAssetV1";
    }
}
