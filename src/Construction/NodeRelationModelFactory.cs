/*
 * Turns catalog node relation rows into flat NodeRelation models, each pairing a parent code with
 * a child code and a sort order. GetNodeRelations loads each row's child node and passes the pair
 * to GetNodeRelation, which copies the values.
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
    public class NodeRelationModelFactory
    {
        private readonly ICatalogSystem _catalogSystem;

        public NodeRelationModelFactory(ICatalogSystem catalogSystem)
        {
            _catalogSystem = catalogSystem;
        }

        public List<NodeRelation> GetNodeRelations(CatalogNode node, List<CatalogRelationDto.CatalogNodeRelationRow> nodeRelations)
        {
            // The anonymous pair keeps each row next to its loaded child, so SortOrder comes from
            // the matching row. One GetCatalogNode call is made per row, asking only for Outlines,
            // and the output keeps the order of the input list.
            return nodeRelations.Select(relation => new
                                                   {
                                                       relation,
                                                       child =
                                                           _catalogSystem.GetCatalogNode(relation.ChildNodeId,
                                                                                         new CatalogNodeResponseGroup
                                                                                             (
                                                                                             CatalogNodeResponseGroup.ResponseGroup.
                                                                                                 Outlines))
                                                   }).Select(c => GetNodeRelation(node, c.child, c.relation)).ToList();
        }

        /// <summary>
        /// Both codes come from the nodes' ID strings, not from the numeric ids held in the
        /// relation row.
        /// </summary>
        public NodeRelation GetNodeRelation(CatalogNode parent, CatalogNode child, CatalogRelationDto.CatalogNodeRelationRow nodeRelation)
        {
            return new NodeRelation()
                   {
                       ChildNodeCode = child.ID,
                       ParentNodeCode = parent.ID,
                       SortOrder = nodeRelation.SortOrder
                   };
        }
    }
}
