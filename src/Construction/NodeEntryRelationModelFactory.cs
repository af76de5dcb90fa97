/*
 * Builds API node-entry relation models for one entry from its node relation rows. Each row's
 * catalog node is loaded with the info-only response group, and rows whose node is not found are
 * dropped. The remaining rows become models holding the node code, the entry code and the row's
 * sort order.
 */
using EPiServer.Integration.Models.Catalog;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Integration.Construction
{
    public class NodeEntryRelationModelFactory
    {
        private readonly ICatalogSystem _catalogSystem;

        public NodeEntryRelationModelFactory(ICatalogSystem catalogSystem)
        {
            _catalogSystem = catalogSystem;
        }

        public List<NodeEntryRelation> GetNodeEntryRelations(Mediachase.Commerce.Catalog.Objects.Entry entry, List<CatalogRelationDto.NodeEntryRelationRow> nodeEntryRelations)
        {
            // Node and row are paired in an anonymous object so the null filter can drop a row and
            // still keep each match for mapping; output order follows the input rows.
            return nodeEntryRelations.Select(relation => new
            {
                relation,
                node = _catalogSystem.GetCatalogNode(relation.CatalogNodeId, new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.NodeInfo))
            }).Where(c => c.node != null).Select(c => GetNodeEntryRelation(c.node, entry, c.relation)).ToList();
        }

        public NodeEntryRelation GetNodeEntryRelation(CatalogNode node, Mediachase.Commerce.Catalog.Objects.Entry entry, CatalogRelationDto.NodeEntryRelationRow nodeEntryRelation)
        {
            var model = new NodeEntryRelation
            {
                NodeCode = node.ID,
                EntryCode = entry.ID,
                SortOrder = nodeEntryRelation.SortOrder
            };

            return model;
        }
    }
}
