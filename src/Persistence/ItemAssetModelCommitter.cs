/*
 * Adds or updates an asset link on a catalog entry or on a catalog node. Both methods load only
 * the item's asset rows and find a row with the same asset key and type. If none is found they
 * create one tied to the item's id, then set the group name and sort order and save the whole DTO.
 * When the DTO cannot be loaded, the asset is skipped without an error.
 */
using System.Linq;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using ModelItemAsset = EPiServer.Integration.Models.Catalog.ItemAsset;
using static Mediachase.Commerce.Catalog.Dto.CatalogEntryDto;
using static Mediachase.Commerce.Catalog.Dto.CatalogNodeDto;
using System.Data;

namespace EPiServer.Integration.Persistence
{
    internal class ItemAssetModelCommitter
    {
        private readonly ICatalogSystem _catalogSystem;
        private readonly CatalogEntryResponseGroup _entryResponseGroup;
        private readonly CatalogNodeResponseGroup _nodeResponseGroup;

        public ItemAssetModelCommitter(ICatalogSystem catalogSystem)
        {
            this._catalogSystem = catalogSystem;
            // Both response groups are limited to item assets, so only those rows are loaded and
            // then saved back.
            this._entryResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.ItemAssets);
            this._nodeResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.ItemAssets);
        }

        public void SaveCatalogEntryItemAsset(Entry entry, ModelItemAsset asset)
        {
            CatalogEntryDto entryDto = _catalogSystem.GetCatalogEntryDto(entry.CatalogEntryId, _entryResponseGroup);
            if (entryDto != null)
            {
                // An asset is identified by key plus type. The same key under another type is a
                // separate row.
                CatalogEntryDto.CatalogItemAssetRow itemAssetRow = entryDto.CatalogItemAsset.FirstOrDefault(x => x.AssetKey == asset.AssetKey && x.AssetType == asset.AssetType);
                if (itemAssetRow == null)
                {
                    itemAssetRow = entryDto.CatalogItemAsset.NewCatalogItemAssetRow();
                    itemAssetRow.AssetKey = asset.AssetKey;
                    itemAssetRow.AssetType = asset.AssetType;
                    itemAssetRow.CatalogEntryId = entry.CatalogEntryId;
                }
                // Group name and sort order are the only values refreshed on an existing asset
                // row.
                itemAssetRow.GroupName = asset.GroupName;
                itemAssetRow.SortOrder = asset.SortOrder;
                // Only a freshly created row is still detached and needs adding to the table.
                if (itemAssetRow.RowState == DataRowState.Detached)
                {
                    entryDto.CatalogItemAsset.Rows.Add(itemAssetRow);
                }
                _catalogSystem.SaveCatalogEntry(entryDto);
            }
        }

        public void SaveCatalogNodeItemAsset(CatalogNode node, ModelItemAsset asset)
        {
            CatalogNodeDto nodeDto = _catalogSystem.GetCatalogNodeDto(node.CatalogNodeId, _nodeResponseGroup);
            if (nodeDto != null)
            {
                // The matching rule is the same as for entries, applied to the node's asset table.
                CatalogNodeDto.CatalogItemAssetRow itemAssetRow = nodeDto.CatalogItemAsset.FirstOrDefault(x => x.AssetKey == asset.AssetKey && x.AssetType == asset.AssetType);
                if (itemAssetRow == null)
                {
                    itemAssetRow = nodeDto.CatalogItemAsset.NewCatalogItemAssetRow();
                    itemAssetRow.AssetKey = asset.AssetKey;
                    itemAssetRow.AssetType = asset.AssetType;
                    // The new row is tied to the node through its id.
                    itemAssetRow.CatalogNodeId = node.CatalogNodeId;
                }
                itemAssetRow.GroupName = asset.GroupName;
                itemAssetRow.SortOrder = asset.SortOrder;
                if (itemAssetRow.RowState == DataRowState.Detached)
                {
                    nodeDto.CatalogItemAsset.Rows.Add(itemAssetRow);
                }
                _catalogSystem.SaveCatalogNode(nodeDto);
            }
        }
    }
}
