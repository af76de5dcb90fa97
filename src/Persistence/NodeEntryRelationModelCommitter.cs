/*
 * Links a catalog entry to a catalog node with a given sort order, updating the existing
 * node–entry relation or adding a new one. The node is looked up by code, the entry's relations
 * are loaded, and the whole relation dto is saved back.
 */
using System.Linq;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using EPiServer.Integration.Models.Catalog;
using Entry = Mediachase.Commerce.Catalog.Objects.Entry;

namespace EPiServer.Integration.Persistence
{
    internal class NodeEntryRelationModelCommitter
    {
        private readonly ICatalogSystem _catalogSystem;

        public NodeEntryRelationModelCommitter(ICatalogSystem catalogSystem)
        {
            _catalogSystem = catalogSystem;
        }

        public void SaveNodeEntryRelation(Entry entry, NodeEntryRelation relation)
        {
            var responseGroup = new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.NodeEntry);
            var nodeResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.CatalogNode);

            var node = _catalogSystem.GetCatalogNode(relation.NodeCode, nodeResponseGroup);

            // Loads only this entry's relations; when the result is null, nothing is saved.
            var relationDto = _catalogSystem.GetCatalogRelationDto(0, 0, entry.CatalogEntryId, "", responseGroup);

            if (relationDto != null)
            {
                var existingRelation = relationDto.NodeEntryRelation.FirstOrDefault(x => x.CatalogNodeId == node.CatalogNodeId && x.CatalogEntryId == entry.CatalogEntryId);
                if (existingRelation == null)
                {
                    existingRelation = relationDto.NodeEntryRelation.NewNodeEntryRelationRow();
                    existingRelation.CatalogNodeId = node.CatalogNodeId;
                    existingRelation.CatalogEntryId = entry.CatalogEntryId;
                    existingRelation.CatalogId = node.CatalogId;
                }

                existingRelation.SortOrder = relation.SortOrder;

                // Only a newly created row is still Detached. Adding a row that already belongs to
                // the table would throw, so existing rows are updated in place.
                if (existingRelation.RowState == System.Data.DataRowState.Detached)
                {
                    relationDto.NodeEntryRelation.Rows.Add(existingRelation);
                }

                _catalogSystem.SaveCatalogRelationDto(relationDto);
            }
        }
    }
}
