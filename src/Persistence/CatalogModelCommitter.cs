/*
 * Creates or updates one catalog, matched by name, together with its language rows, in a single
 * save of the catalog data set. A new catalog row gets the current application id and UTC creation
 * and modification times. The other listed settings are copied from the model on both create and
 * update. A language is added only when the catalog has no row for its code, so existing language
 * rows keep their URI segment. Nothing is saved when no data set is returned.
 */
using System;
using System.Linq;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Core;
using Mediachase.Commerce.Markets;
using EPiServer.Integration.Models.Catalog;

namespace EPiServer.Integration.Persistence
{
    /// <summary>
    /// Saves an Integration Catalog into MediachaseCatalog.
    /// </summary>
    internal class CatalogModelCommitter
    {
        private readonly ICatalogSystem _catalogSystem;

        public CatalogModelCommitter(ICatalogSystem catalogSystem)
        {
            this._catalogSystem = catalogSystem;
        }

        public void SaveCatalog(EPiServer.Integration.Models.Catalog.Catalog catalog)
        {
            CatalogDto catalogDto = _catalogSystem.GetCatalogDto();

            if (catalogDto != null)
            {
                // Catalogs are matched by name, so renaming a catalog in the model creates a new
                // row.
                CatalogDto.CatalogRow catalogRow = catalogDto.Catalog.FirstOrDefault(x => x.Name == catalog.Name);

                if (catalogRow == null)
                {
                    catalogRow = catalogDto.Catalog.NewCatalogRow();
                    catalogRow.ApplicationId = AppContext.Current.ApplicationId;
                    catalogRow.Created = System.DateTime.UtcNow;
                    // Modified is set only for new rows; an update leaves the stored modification
                    // time unchanged.
                    catalogRow.Modified = System.DateTime.UtcNow;
                    catalogRow.Name = catalog.Name;
                }

                catalogRow.DefaultCurrency = catalog.DefaultCurrency;
                catalogRow.DefaultLanguage = catalog.DefaultLanguage;
                catalogRow.EndDate = catalog.EndDate;
                catalogRow.IsActive = catalog.IsActive;
                catalogRow.IsPrimary = catalog.IsPrimary;
                catalogRow.SortOrder = catalog.SortOrder;
                catalogRow.StartDate = catalog.StartDate;
                catalogRow.Owner = catalog.Owner;
                catalogRow.WeightBase = catalog.WeightBase;

                if (catalogRow.RowState == System.Data.DataRowState.Detached)
                {
                    catalogDto.Catalog.Rows.Add(catalogRow);
                }

                foreach (var lang in catalog.Languages)
                {
                    // Searches only the language rows already attached to this catalog row, so a
                    // new catalog finds none here.
                    CatalogDto.CatalogLanguageRow languageRow = catalogRow.GetCatalogLanguageRows().FirstOrDefault(x => x.LanguageCode == lang.LanguageCode);

                    if (languageRow == null)
                    {
                        languageRow = catalogDto.CatalogLanguage.NewCatalogLanguageRow();
                        languageRow.LanguageCode = lang.LanguageCode;
                        languageRow.UriSegment = lang.UriSegment;
                        languageRow.CatalogId = catalogRow.CatalogId;

                        // A row from NewCatalogLanguageRow is always Detached, so each new
                        // language row is added here.
                        if (languageRow.RowState == System.Data.DataRowState.Detached)
                        {
                            catalogDto.CatalogLanguage.Rows.Add(languageRow);
                        }
                    }
                }

                // One save covers the catalog row and any new language rows.
                _catalogSystem.SaveCatalog(catalogDto);
            }
        }
    }
}
