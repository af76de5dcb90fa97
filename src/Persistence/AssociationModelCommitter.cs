/*
 * Writes one named catalog association and its entry links for a given catalog entry into the
 * commerce catalog data set. It loads the association data set for the source entry and updates or
 * adds the association row matched by name. It then saves before handling links, which reference
 * that row's CatalogAssociationId. Each target entry is looked up by code; targets that are not
 * found are skipped. The remaining link rows are updated or added, then a second save follows.
 * Nothing is written when no data set is returned for the entry.
 */
using System;
using System.Linq;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;

namespace EPiServer.Integration.Persistence
{
    /// <summary>
    /// Saves an Integration product/catalog associate into MediachaseCatalog.
    /// </summary>
    internal class AssociationModelCommitter
    {
        private readonly ICatalogSystem _catalogSystem;
        private readonly CatalogEntryResponseGroup _associationResponseGroup;

        public AssociationModelCommitter(ICatalogSystem catalogSystem)
        {
            this._catalogSystem = catalogSystem;
            this._associationResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.Associations);
        }

        public void SaveCatalogAssociation(Entry entry, EPiServer.Integration.Models.Catalog.Association association)
        {
            // Full response group used to look up each target entry; only its CatalogEntryId is
            // read below.
            var entryResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryFull);
            CatalogAssociationDto catalogAssociationDto = _catalogSystem.GetCatalogAssociationDtoByEntryId(entry.CatalogEntryId);

            if (catalogAssociationDto != null)
            {
                // Associations are matched by name only, so an existing one with the same name is
                // updated in place instead of duplicated.
                CatalogAssociationDto.CatalogAssociationRow associationRow = catalogAssociationDto.CatalogAssociation.FirstOrDefault(x => x.AssociationName == association.Name);

                if (associationRow == null)
                {
                    associationRow = catalogAssociationDto.CatalogAssociation.NewCatalogAssociationRow();
                    associationRow.CatalogEntryId = entry.CatalogEntryId;
                }

                associationRow.AssociationDescription = association.Description;
                associationRow.AssociationName = association.Name;
                associationRow.SortOrder = association.SortOrder;

                // A row from NewCatalogAssociationRow stays Detached until added; rows already in
                // the table must not be added again.
                if (associationRow.RowState == System.Data.DataRowState.Detached) { catalogAssociationDto.CatalogAssociation.Rows.Add(associationRow); }

                _catalogSystem.SaveCatalogAssociation(catalogAssociationDto);

                foreach (var entryAssociation in association.EntryAssociations)
                {
                    Entry associatedEntry = _catalogSystem.GetCatalogEntry(entryAssociation.CatalogEntryCode, entryResponseGroup);

                    if (associatedEntry != null)
                    {
                        var products = catalogAssociationDto.CatalogEntryAssociation;
                        // A link is identified by the pair of association id and target entry id;
                        // a match has its sort order and type overwritten.
                        CatalogAssociationDto.CatalogEntryAssociationRow item = products.FirstOrDefault(x => x.CatalogAssociationId == associationRow.CatalogAssociationId && x.CatalogEntryId == associatedEntry.CatalogEntryId);

                        if (item == null)
                        {
                            item = catalogAssociationDto.CatalogEntryAssociation.NewCatalogEntryAssociationRow();
                            item.CatalogEntryId = associatedEntry.CatalogEntryId;
                            item.CatalogAssociationId = associationRow.CatalogAssociationId;
                        }

                        item.SortOrder = entryAssociation.SortOrder;
                        item.AssociationTypeId = entryAssociation.Type;

                        if (item.RowState == System.Data.DataRowState.Detached)
                        {
                            catalogAssociationDto.CatalogEntryAssociation.AddCatalogEntryAssociationRow(item);
                        }
                    }
                }

                // Persists the link rows; stored links that the model does not list are left as
                // they are.
                _catalogSystem.SaveCatalogAssociation(catalogAssociationDto);
            }
        }
    }
}
