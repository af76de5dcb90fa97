/*
 * Adds or updates a parent-to-child link between catalog nodes. The child node is resolved by
 * code, the parent's node relations are loaded, and a row matching child, parent and catalog is
 * reused or created. Its sort order is then set before the relation DTO is saved.
 */
using System;
using System.Linq;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using EPiServer.Integration.Models.Catalog;
using static Mediachase.Commerce.Catalog.Dto.CatalogRelationDto;

namespace EPiServer.Integration.Persistence
{
    public class NodeRelationModelCommitter
    {
        private readonly ICatalogSystem _catalogSystem;

        internal NodeRelationModelCommitter(ICatalogSystem catalogSystem)
        {
            this._catalogSystem = catalogSystem;
        }

        public void SaveCatalogNodeRelation(CatalogNode node, NodeRelation relation)
        {
            var relationGroup = new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.CatalogNode);
            var nodeGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.CatalogNodeFull);
            // The child must exist; an unknown code fails the save.
            var child = _catalogSystem.GetCatalogNode(relation.ChildNodeCode, nodeGroup);
            if (child == null)
            {
                throw new Exception(string.Format("Node {0} could not be found", relation.ChildNodeCode));
            }
            // Relations are loaded for the parent node's id. If no DTO is returned, the method
            // ends without saving.
            var relationDto = _catalogSystem.GetCatalogRelationDto(0, node.CatalogNodeId, 0, "", relationGroup);
            if (relationDto != null)
            {
                // The catalog id is part of the match, so the same two nodes can be linked
                // separately in each catalog.
                CatalogRelationDto.CatalogNodeRelationRow relationRow = relationDto.CatalogNodeRelation.FirstOrDefault(x => x.ChildNodeId == child.CatalogNodeId && x.ParentNodeId == node.CatalogNodeId && x.CatalogId == node.CatalogId);
                if (relationRow == null)
                {
                    relationRow = relationDto.CatalogNodeRelation.NewCatalogNodeRelationRow();
                    relationRow.CatalogId = node.CatalogId;
                    relationRow.ChildNodeId = child.CatalogNodeId;
                    relationRow.ParentNodeId = node.CatalogNodeId;
                }
                // Sort order is the only value updated on a relation that already exists.
                relationRow.SortOrder = relation.SortOrder;
                // Only a new row is detached, so an existing row is not added twice.
                if (relationRow.RowState == System.Data.DataRowState.Detached)
                {
                    relationDto.CatalogNodeRelation.Rows.Add(relationRow);
                }
                _catalogSystem.SaveCatalogRelationDto(relationDto);
            }
        }
    }
}
