/*
 * Adds or updates one parent-to-child link between catalog entries. The child is found by code,
 * and the parent's existing entry relations are loaded. A row matching child, parent and relation
 * type is reused or a new one is created. Quantity, group name and sort order are then set, and
 * the relation DTO is saved.
 */
using System.Linq;
using System.Security.Principal;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.MetaDataPlus;
using EPiServer.Integration.Models.Catalog;
using static Mediachase.Commerce.Catalog.Dto.CatalogRelationDto;
using System;
using EPiServer.Integration.Models;
using AppContext = Mediachase.Commerce.Core.AppContext;
using System.Data;

namespace EPiServer.Integration.Persistence
{
    internal class EntryRelationModelCommitter
    {
        private readonly ICatalogSystem _catalogSystem;

        public EntryRelationModelCommitter(ICatalogSystem catalogSystem)
        {
            this._catalogSystem = catalogSystem;
        }

        public void SaveCatalogEntryRelation(Mediachase.Commerce.Catalog.Objects.Entry entry, EntryRelation relation)
        {
            var relationGroup = new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.CatalogEntry);
            // The child only needs to be resolved to its id, so a narrow response group is used.
            var entryGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.Nodes);
            // The child code must exist; an unknown code fails the save.
            var child = _catalogSystem.GetCatalogEntry(relation.ChildEntryCode, entryGroup);
            if (child == null)
            {
                throw new Exception(string.Format("Entry {0} could not be found", relation.ChildEntryCode));
            }
            // The relations are loaded for the parent entry's id only. When no DTO comes back,
            // nothing is saved and no error is raised.
            var relationDto = _catalogSystem.GetCatalogRelationDto(0, 0, entry.CatalogEntryId, "", relationGroup);
            if (relationDto != null)
            {
                // A relation is identified by child, parent and relation type. The same pair under
                // another type gets its own row.
                CatalogRelationDto.CatalogEntryRelationRow relationRow = relationDto.CatalogEntryRelation.FirstOrDefault(x => x.ChildEntryId == child.CatalogEntryId && x.ParentEntryId == entry.CatalogEntryId && x.RelationTypeId.Equals(relation.RelationType));
                if (relationRow == null)
                {
                    relationRow = relationDto.CatalogEntryRelation.NewCatalogEntryRelationRow();
                    relationRow.ChildEntryId = child.CatalogEntryId;
                    relationRow.ParentEntryId = entry.CatalogEntryId;
                    relationRow.RelationTypeId = relation.RelationType;
                }
                // These three values are written on new and existing rows alike.
                relationRow.Quantity = relation.Quantity;
                relationRow.GroupName = relation.GroupName;
                relationRow.SortOrder = relation.SortOrder;
                // Only a new row is detached, so an existing row is not added twice.
                if (relationRow.RowState == DataRowState.Detached)
                {
                    relationDto.CatalogEntryRelation.Rows.Add(relationRow);
                }
                _catalogSystem.SaveCatalogRelationDto(relationDto);
            }
        }
    }
}
