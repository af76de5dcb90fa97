/*
 * Builds API entry relation models from a parent entry and its catalog relation rows.
 * GetEntryRelations loads each child entry by id with the info-only response group. It passes
 * parent, child and row to GetEntryRelation, which copies both entry codes and the row's relation
 * type, sort order, group name and quantity.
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
    public class EntryRelationModelFactory
    {
        private readonly ICatalogSystem _catalogSystem;
        public EntryRelationModelFactory(ICatalogSystem catalogSystem)
        {
            _catalogSystem = catalogSystem;
        }
        public List<EntryRelation> GetEntryRelations(Mediachase.Commerce.Catalog.Objects.Entry entry, CatalogRelationDto entryRelationDto)
        {
            List<EntryRelation> models = new List<EntryRelation>();

            // A missing or empty relation table gives an empty list, not null.
            if (entryRelationDto.CatalogEntryRelation != null && entryRelationDto.CatalogEntryRelation.Count > 0)
            {
                CatalogEntryResponseGroup infoResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryInfo);
                // One catalog lookup runs for each relation row, and the results keep the order of
                // the rows.
                models.AddRange(entryRelationDto.CatalogEntryRelation.Select(entryRelation => GetEntryRelation(entry, _catalogSystem.GetCatalogEntry(entryRelation.ChildEntryId, infoResponseGroup), entryRelation)));
            }
            return models;
        }

        public EntryRelation GetEntryRelation(Mediachase.Commerce.Catalog.Objects.Entry parent, Mediachase.Commerce.Catalog.Objects.Entry child, CatalogRelationDto.CatalogEntryRelationRow entryRelation)
        {
            var model = new EntryRelation
            {
                ChildEntryCode = child.ID,
                ParentEntryCode = parent.ID,
                RelationType = entryRelation.RelationTypeId,
                SortOrder = entryRelation.SortOrder,
                GroupName = entryRelation.GroupName,
                Quantity = entryRelation.Quantity
            };

            return model;
        }
    }
}
