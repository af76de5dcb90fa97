/*
 * Maps the catalog asset records of entries and of nodes into API ItemAsset models. The list
 * methods send each asset through the matching single-asset method. That method copies key, type,
 * group and sort order and writes the owner's code into either CatalogEntryCode or
 * CatalogNodeCode, leaving the other unset.
 */
using EPiServer.Integration.Models.Catalog;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Integration.Construction
{
    public class ItemAssetModelFactory
    {
        public List<ItemAsset> GetEntryAssets(Mediachase.Commerce.Catalog.Objects.Entry entry)
        {
            var model = new List<ItemAsset>();

            // A null or empty asset array returns the empty list created above, not null.
            if (entry.Assets != null && entry.Assets.Length > 0)
            {
                model = entry.Assets.Select(x => GetEntryAsset(entry.ID, x)).ToList();
            }

            return model;
        }

        public ItemAsset GetEntryAsset(string code, Mediachase.Commerce.Catalog.Objects.ItemAsset asset)
        {

            var model = new ItemAsset
            {
                AssetKey = asset.AssetKey,
                AssetType = asset.AssetType,
                GroupName = asset.GroupName,
                SortOrder = asset.SortOrder,
                CatalogEntryCode = code
            };

            return model;
        }

        public List<ItemAsset> GetNodeAssets(Mediachase.Commerce.Catalog.Objects.CatalogNode node)
        {
            var model = new List<ItemAsset>();

            if (node.Assets != null && node.Assets.Length > 0)
            {
                model = node.Assets.Select(x => GetNodeAsset(node.ID, x)).ToList();
            }

            return model;
        }

        /// <summary>
        /// Makes the same copy as GetEntryAsset; only the field that receives the owner code
        /// differs.
        /// </summary>
        public ItemAsset GetNodeAsset(string code, Mediachase.Commerce.Catalog.Objects.ItemAsset asset)
        {

            var model = new ItemAsset
            {
                AssetKey = asset.AssetKey,
                AssetType = asset.AssetType,
                GroupName = asset.GroupName,
                SortOrder = asset.SortOrder,
                CatalogNodeCode = code
            };

            return model;
        }
    }
}
