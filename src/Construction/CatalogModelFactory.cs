/*
 * Builds API Catalog models from catalog data rows, including each catalog's languages and links
 * to its items. GetCatalogs and GetCatalog both go through MapCatalogRow. MapCatalogRow queries
 * the injected catalog system for the catalog's items and splits the returned rows into node links
 * and entry links by their Type column.
 */
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using EPiServer.Integration.Models;
using EPiServer.Integration.Models.Catalog;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace EPiServer.Integration.Construction
{
    public class CatalogModelFactory
    {
        private readonly ICatalogSystem _catalogSystem;

        public CatalogModelFactory(ICatalogSystem catalogSystem)
        {                                 
            _catalogSystem = catalogSystem;            
        }

        public List<Models.Catalog.Catalog> GetCatalogs(CatalogDto catalog)
        {
            var resource = new List<Models.Catalog.Catalog>();
            // A null DTO, or a DTO with no catalog rows, yields an empty list rather than null.
            if (catalog != null && catalog.Catalog.Count > 0)
            {
                resource = catalog.Catalog.Select(MapCatalogRow).ToList();
            }
            return resource;
        }

        public Models.Catalog.Catalog GetCatalog(CatalogDto.CatalogRow catalogRow)
        {
            return MapCatalogRow(catalogRow);
        }

        private Models.Catalog.Catalog MapCatalogRow(CatalogDto.CatalogRow catalogRow)
        {
            // Requests every item in this catalog whose parent node id is 0, including inactive
            // ones, sorted by SortOrder. RecordsToRetrieve is int.MaxValue, so no page limit
            // applies, and no total count is computed.
            var searchParams = new ItemSearchParameters
                {
                    CatalogId = catalogRow.CatalogId,
                    ParentNodeId = 0,
                    OrderByClause = "[SortOrder] ASC",
                    RecordsToRetrieve = int.MaxValue,
                    ReturnInactive = true,
                    ReturnTotalCount = false,
                    StartingRecord = 0
                };
            // AsEnumerable exposes the returned DataTable rows; they are enumerated twice below,
            // once for nodes and once for entries.
            var results = _catalogSystem.FindCatalogItemsTable(searchParams).AsEnumerable();
            
            // Owner falls back to an empty string when its column is null. Each language row
            // becomes a CatalogLanguage tagged with the catalog's name. Rows whose Type is exactly
            // "Node" (a case-sensitive Equals) become node links; a row with any other Type
            // becomes an entry link. For example, a Node row with Code "shoes" links to
            // "/episerverapi/commerce/nodes/shoes".
            var resource = new Models.Catalog.Catalog
            {
                ApplicationId = catalogRow.ApplicationId,
                EndDate = catalogRow.EndDate,
                StartDate = catalogRow.StartDate,
                IsActive = catalogRow.IsActive,
                IsPrimary = catalogRow.IsPrimary,
                Owner = catalogRow.IsOwnerNull() ? string.Empty : catalogRow.Owner,
                SortOrder = catalogRow.SortOrder,
                Name = catalogRow.Name,
                DefaultCurrency = catalogRow.DefaultCurrency, 
                DefaultLanguage = catalogRow.DefaultLanguage,
                WeightBase = catalogRow.WeightBase, 
                Languages = catalogRow.GetCatalogLanguageRows().Select(x => new CatalogLanguage
                    {
                        LanguageCode = x.LanguageCode,
                        Catalog = catalogRow.Name,
                        UriSegment = x.UriSegment
                    }).ToList(),
                Nodes = results.Where(x => ((string)x["Type"]).Equals("Node")).Select(x => new ResourceLink
                    {
                        Title = (string)x["Name"],
                        Href = string.Format("/episerverapi/commerce/nodes/{0}", x["Code"]),
                        Type = "CatalogNode"
                    }).ToList(),
                Entries = results.Where(x => !((string)x["Type"]).Equals("Node")).Select(x => new ResourceLink
                    {
                        Title = (string)x["Name"],
                        Href = string.Format("/episerverapi/commerce/entries/{0}", x["Code"]),
                        Type = "CatalogEntry"
                    }).ToList()          
            };

            return resource;
        }    
    }
}
