/*
 * Turns commerce catalog entries into API Entry models and pages through all entries for list
 * responses. CreateEntriesModel asks a stored procedure for one page of entry ids, loads those
 * entries in full and hands each one to CreateEntryModel. CreateEntryModel fills the scalar
 * fields, the catalog and meta class names and any variation details. InitializeCollections then
 * adds SEO data, per-language meta field values and links to children, nodes, assets,
 * associations, inventories and prices. Tax categories are read once in the constructor and reused
 * for every entry the instance builds.
 */
using EPiServer.Integration.Models;
using EPiServer.Integration.Models.Catalog;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Data;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Pricing;
using Mediachase.Data.Provider;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;


namespace EPiServer.Integration.Construction
{
    public class EntryModelFactory : MetaDataModelFactory
    {
        private readonly MetaDataContext _metaDataContext;
        private readonly IPriceDetailService _priceDetailService;
        private readonly ReferenceConverter _referenceConverter;
        private readonly ICatalogSystem _catalogSystem;
        /// <summary>
        /// Read once in the constructor and shared by every variation this instance maps; the
        /// lookup in CreateEntryModel does not reload it.
        /// </summary>
        private readonly CatalogTaxDto _taxCategories;

        public EntryModelFactory(ICatalogSystem catalogSystem, MetaDataContext metaDataContext, IPriceDetailService priceDetailService, ReferenceConverter referenceConverter)
        {
            _catalogSystem = catalogSystem;
            _metaDataContext = metaDataContext;
            _priceDetailService = priceDetailService;
            _referenceConverter = referenceConverter;
            _taxCategories = CatalogTaxManager.GetTaxCategories();
        }

        public Entry CreateEntryModel(Mediachase.Commerce.Catalog.Objects.Entry entry, string language)
        {
            var model = new Entry();

            var catalog = _catalogSystem.GetCatalogDto(entry.CatalogId);
            // The catalog name comes from the first catalog row; when no catalog is found, Catalog
            // stays unset.
            if (catalog != null && catalog.Catalog.Count > 0)
            {
                model.Catalog = catalog.Catalog.First().Name;
            }

            // The meta class is also passed on to InitializeCollections; when it does not load,
            // both MetaClass and MetaFields stay unset.
            var metaClass = MetaClass.Load(_metaDataContext, entry.MetaClassId);
            if (metaClass != null)
            {
                model.MetaClass = metaClass.Name;
            }

            if (entry.ParentEntry != null)
            {
                model.ParentCatalogEntry = new ResourceLink
                {
                    Title = entry.ParentEntry.Name,
                    Href = $"/episerverapi/commerce/entries/{entry.ParentEntry.ID}",
                    Type = "CatalogEntry"
                };
            }

            // Only the exact, case-sensitive type string "Variation" gets a Variation block; other
            // entry types leave it null.
            if (entry.EntryType.Equals("Variation"))
            {
                // A tax category id that matches no row gives an empty TaxCategory name rather
                // than null.
                var taxCategoryRow = _taxCategories.TaxCategory.FirstOrDefault(x => x.TaxCategoryId == entry.ItemAttributes.TaxCategory);

                // Weight text is parsed with the invariant culture, so "2.5" reads as 2.5 whatever
                // the server culture is; empty text becomes 0.
                model.Variation = new Variation()
                {
                    MinQuantity = entry.ItemAttributes.MinQuantity,
                    MaxQuantity = entry.ItemAttributes.MaxQuantity,
                    TaxCategory = taxCategoryRow == null ? "" : taxCategoryRow.Name,
                    Weight = string.IsNullOrEmpty(entry.ItemAttributes.Weight.Value) ? 0 : Convert.ToDecimal(entry.ItemAttributes.Weight.Value, CultureInfo.InvariantCulture)
                };
            }

            model.ApplicationId = entry.ApplicationId;
            model.Code = entry.ID;
            model.EndDate = entry.EndDate;
            model.IsActive = entry.IsActive;
            model.InventoryStatus = entry.InventoryStatus.ToString();
            model.EntryType = entry.EntryType;
            model.Name = entry.Name;
            model.StartDate = entry.StartDate;

            // Runs last because it needs the meta class and catalog loaded above; the catalog
            // supplies the language list when no language is given.
            InitializeCollections(model, entry, language, metaClass, catalog);

            return model;
        }

        public Entries CreateEntriesModel(string languageCode, int startPage, int pageSize)
        {
            var model = new Entries();
            int totalCount = 0;
            // totalCount receives the hit count reported by the paging procedure, not the number
            // of ids on this page.
            var entryIdList = LoadByPaging(startPage, pageSize, out totalCount);

            if (entryIdList.Count > 0)
            {
                // The full response group loads children, nodes, assets, associations and
                // inventories for InitializeCollections; each entry is then mapped with the
                // requested language.
                model.EntryList = _catalogSystem.GetCatalogEntries(entryIdList.ToArray(),
                    true,
                    CatalogConfiguration.Instance.Cache.CatalogCollectionTimeout,
                    new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryFull)).Entry.Select(x => CreateEntryModel(x, languageCode)).ToList();

                model.TotalCount = totalCount;
                // Pages round up: 45 entries at a page size of 20 give 45 / 20 = 2.25, so 3 pages.
                // With no ids returned, TotalCount and TotalPages keep their defaults.
                model.TotalPages = (int)Math.Ceiling((decimal)totalCount / (decimal)pageSize);
            }

            return model;
        }

        private void InitializeCollections(Entry model, Mediachase.Commerce.Catalog.Objects.Entry entry, string language, MetaClass metaClass, CatalogDto catalog)
        {
            if (entry.SeoInfo != null && entry.SeoInfo.Length > 0)
            {
                model.SeoInfo = entry.SeoInfo.Select(x => new SeoInfo
                {
                    Title = x.Title,
                    Description = x.Description,
                    Keywords = x.Keywords,
                    LanguageCode = x.LanguageCode,
                    Uri = x.Uri,
                    UriSegment = x.UriSegment
                }).ToList();
            }


            if (metaClass != null)
            {
                // Working on a clone means setting Language on each pass leaves the shared context
                // alone; with thread culture off, the Language set here is the one used.
                var context = _metaDataContext.Clone();
                context.UseCurrentThreadCulture = false;

                // Keys are language codes compared without regard to case, so "en" and "EN" share
                // one slot, and Add throws if the list holds both.
                Dictionary<string, MetaObject> metaObjects = new Dictionary<string, MetaObject>(StringComparer.OrdinalIgnoreCase);

                // A null or empty language means every language of the entry's catalog; otherwise
                // only the given language is loaded.
                var languages = string.IsNullOrEmpty(language) ? catalog.CatalogLanguage.Select(x => x.LanguageCode).ToList() : new List<string> { language };

                foreach (string lang in languages)
                {
                    context.Language = lang;
                    var metaObject = MetaObject.Load(context, entry.CatalogEntryId, metaClass.Name);
                    metaObjects.Add(lang, metaObject);
                }

                // Only user-defined fields are exposed, minus the market exclusion field; each
                // field's Data comes from GetValues over the per-language objects gathered above.
                model.MetaFields = metaClass.MetaFields.Where(x => x.IsUser && !x.Name.Equals("_ExcludedCatalogEntryMarkets")).Select(x => new MetaFieldProperty
                {
                    Name = x.Name,
                    Type = x.DataType.ToString(),
                    Data = GetValues(x, metaObjects)
                }).ToList();
            }

            // Child entries, nodes, assets, associations and inventories become links into the
            // same API, each built from the related item's code or key.
            if (entry.Entries.Entry.Length > 0)
            {
                model.ChildCatalogEntries = entry.Entries.Entry.Select(x => new ResourceLink
                {
                    Title = x.Name,
                    Href = $"/episerverapi/commerce/entries/{x.ID}",
                    Type = "CatalogEntry"
                }).ToList();
            }

            if (entry.Nodes.CatalogNode.Length > 0)
            {
                model.Nodes = entry.Nodes.CatalogNode.Select(x => new ResourceLink
                {
                    Title = x.Name,
                    Href = $"/episerverapi/commerce/nodes/{x.ID}",
                    Type = "CatalogNode"
                }).ToList();
            }

            if (entry.Assets != null && entry.Assets.Length > 0)
            {
                model.Assets = entry.Assets.Select(x => new ResourceLink
                {
                    Title = x.AssetKey,
                    Href = $"/episerverapi/commerce/entries/{entry.ID}/assets/{x.AssetKey}/{x.AssetType}",
                    Type = "Asset"
                }).ToList();
            }

            if (entry.Associations != null && entry.Associations.Length > 0)
            {
                model.Associations = entry.Associations.Select(x => new ResourceLink
                {
                    Title = x.Name,
                    Href = $"/episerverapi/commerce/entries/{entry.ID}/associations/{x.Name}",
                    Type = "Association"
                }).ToList();
            }

            if (entry.WarehouseInventories != null && entry.WarehouseInventories.WarehouseInventory.Length > 0)
            {
                model.WarehouseInventories = entry.WarehouseInventories.WarehouseInventory.Select(x => new ResourceLink
                {
                    Title = $"{x.WarehouseCode} - {x.InStockQuantity}",
                    Href = $"/episerverapi/commerce/entries/{entry.ID}/inventories/{x.WarehouseCode}",
                    Type = "WarehouseInventory"
                }).ToList();
            }

            // Prices are looked up through a content reference built from the catalog entry id;
            // each price becomes a link titled with its unit price.
            var contentLink = _referenceConverter.GetContentLink(entry.CatalogEntryId, CatalogContentType.CatalogEntry, 0);
            var prices = _priceDetailService.List(contentLink);

            if (prices != null && prices.Count > 0)
            {
                model.Prices = prices.Select(x => new ResourceLink
                {
                    Title = x.UnitPrice.ToString(),
                    Href = $"/episerverapi/commerce/entries/{entry.ID}/prices/{x.PriceValueId}",
                    Type = "Price"
                }).ToList();
            }
        }

        /// <summary>
        /// Runs the catalog entry paging procedure with inactive entries included and collects one
        /// CatalogEntryId per returned row.
        /// </summary>
        private List<int> LoadByPaging(int startPage, int pageSize, out int totalRecords)
        {
            List<int> entryIdList = new List<int>();
            totalRecords = 0;

            var dc = CatalogDataHelper.CreateDataCommand();

            dc.CommandText = string.Format("ecf_CatalogEntry_Paging");
            dc.Parameters = new DataParameters();
            dc.Parameters.Add(new DataParameter("StartPage", startPage, DataParameterType.Int));
            dc.Parameters.Add(new DataParameter("PageSize", pageSize, DataParameterType.Int));
            dc.Parameters.Add(new DataParameter("ReturnInactive", true, DataParameterType.Bit));

            using (var reader = DataService.LoadReader(dc).DataReader)
            {
                while (reader.Read())
                {
                    entryIdList.Add((int)reader["CatalogEntryId"]);
                    // Overwritten on each row, so the value from the last row read is returned;
                    // with no rows it stays 0.
                    totalRecords = (int)reader["intTotalHits"];
                }
            }
            return entryIdList;
        }
    }
}
