/*
 * Turns commerce catalog entry associations into API Association models, and lists each
 * association's related entries as links into the entries endpoint. GetAssociations and
 * GetAssociation both go through MapAssociation. MapAssociation stamps the owning entry's ID onto
 * the result and passes the association's entry rows to MapEntryAssociation. MapEntryAssociation
 * loads all the related entries with one GetCatalogEntries call on the injected catalog system.
 */
using EPiServer.Integration.Models;
using EPiServer.Integration.Models.Catalog;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Managers;
using System.Collections.Generic;
using System.Linq;
using Entry = Mediachase.Commerce.Catalog.Objects.Entry;

namespace EPiServer.Integration.Construction
{
    public class AssociationModelFactory
    {
        private readonly ICatalogSystem _catalogSystem;
        
        public AssociationModelFactory(ICatalogSystem catalogSystem)
        {            
            _catalogSystem = catalogSystem;            
        }

        /// <summary>
        /// Returns an empty list rather than null when the entry's Associations array is null or
        /// empty; otherwise it returns one Association per source association, in the source order.
        /// </summary>
        public List<Association> GetAssociations(Entry entry)
        {
            var resource = new List<Association>();
            if (entry.Associations != null && entry.Associations.Length > 0)
            {
                resource = entry.Associations.Select(x => MapAssociation(entry, x)).ToList();
            }
            return resource;
        }

        public Association GetAssociation(Entry entry, Mediachase.Commerce.Catalog.Objects.Association association)
        {
            return MapAssociation(entry, association);
        }

        private Association MapAssociation(Entry entry, Mediachase.Commerce.Catalog.Objects.Association association)
        {           
            var resource = new Association
            {
                CatalogEntryCode = entry.ID,
                Description = association.Description,
                Name = association.Name,
                SortOrder = association.SortOrder,
                EntryAssociations = MapEntryAssociation(association.EntryAssociations.Association.ToList())
            };

            return resource;
        }

        private List<EntryAssociation> MapEntryAssociation(List<Mediachase.Commerce.Catalog.Objects.EntryAssociation> entryAssociations)
        {
            var resource = new List<EntryAssociation>();
            // One batched lookup by catalog entry id, using the full response group, so the loop
            // below reads Name and ID from the loaded entries rather than from the association
            // rows.
            var associatedEntries = _catalogSystem.GetCatalogEntries(entryAssociations.Select(x => x.Entry.CatalogEntryId).ToArray(),
                new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryFull));
            // The output follows the order in which GetCatalogEntries returns entries, not the
            // order of the input rows.
            foreach (var associatedEntry in associatedEntries.Entry)
            {
                // Matches each loaded entry back to its source row by catalog entry id, which
                // supplies SortOrder and AssociationType; SingleOrDefault throws if two rows share
                // that id.
                var entryAssociation = entryAssociations.SingleOrDefault(x => x.Entry.CatalogEntryId == associatedEntry.CatalogEntryId);
                // The link is built from the loaded entry's ID, so an entry with ID "SKU-1" gets
                // the Href "/episerverapi/commerce/entries/SKU-1".
                resource.Add(new EntryAssociation
                    {
                        CatalogEntryCode = associatedEntry.ID,
                        Entry =
                        new ResourceLink
                            {
                                Title = associatedEntry.Name,
                                Href = string.Format("/episerverapi/commerce/entries/{0}", associatedEntry.ID),
                                Type = "CatalogEntry"
                            },
                        SortOrder = entryAssociation.SortOrder,
                        Type = entryAssociation.AssociationType
                    });
            }
            return resource;
        }
    }
}
