/*
 * Writes one imported catalog entry into the commerce catalog, creating it or updating it.
 * SaveCatalogEntryDto loads the stored entry DTO by code. It then fills in the entry row, the SEO
 * rows, a variation row when the type is Variation, and one meta object per language, in that
 * order, because the later steps read the entry row. The meta objects are serialized into the
 * entry row before the DTO is saved, and each one is then stored under the saved entry id. The
 * meta data context and the tax categories held by the committer are shared by every save made
 * through it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using EPiServer.Integration.Models;
using EPiServer.Integration.Models.Catalog;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.Commerce.Core;
using Mediachase.Commerce.Storage;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;
using Entry = EPiServer.Integration.Models.Catalog.Entry;
namespace EPiServer.Integration.Persistence
{
	internal class EntryModelCommitter : MetaDataModelCommitter
	{
		private readonly MetaDataContext _metaDataContext;

		private readonly ICatalogSystem _catalogSystem;

		/// <summary>
		/// Full response group, so the loaded DTO carries the SEO and variation rows that the
		/// update steps look up.
		/// </summary>
		private readonly CatalogEntryResponseGroup _fullResponseGroup;

		/// <summary>
		/// Tax categories are read once, when the committer is built, and reused for every
		/// variation saved through this instance.
		/// </summary>
		private readonly CatalogTaxDto _taxCategories;

		public EntryModelCommitter(MetaDataContext metaDataContext, ICatalogSystem catalogSystem)
		{
			this._metaDataContext = metaDataContext;
			this._catalogSystem = catalogSystem;
			this._fullResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryFull);
			this._taxCategories = CatalogTaxManager.GetTaxCategories();
		}

		public void SaveCatalogEntryDto(Entry catalogEntry, IPrincipal principal)
		{
			CatalogEntryDto catalogEntryDto = this._catalogSystem.GetCatalogEntryDto(catalogEntry.Code, this._fullResponseGroup);
            // Must run first. It may replace a null or empty DTO with a new one holding a fresh
            // entry row, and the SEO, variation and meta steps all read CatalogEntry[0].
            UpdateCatalogEntryRow(ref catalogEntryDto, catalogEntry);
			UpdateCatalogItemSeo(ref catalogEntryDto, catalogEntry);
			// The type is matched case-insensitively, so "variation" also takes this branch; other
			// types get no variation row.
			if (catalogEntry.EntryType.Equals("Variation", StringComparison.InvariantCultureIgnoreCase))
			{
				this.UpdateVariationRow(ref catalogEntryDto, catalogEntry);
			}
			// Keyed by language code. The dictionary is empty when the entry has no meta fields,
			// and then no serialized data or meta objects are written.
			Dictionary<string, MetaObject> languageDependentMetaObjects = this.UpdateMetaFields(ref catalogEntryDto, catalogEntry, principal);
			MetaObjectSerialized metaObjectSerialized = new MetaObjectSerialized();
			foreach (string language in languageDependentMetaObjects.Keys)
			{
				metaObjectSerialized.AddMetaObject(language, languageDependentMetaObjects[language]);
			}
			// This restores the serialized data that UpdateCatalogEntryRow cleared. It now holds
			// the meta objects of every language in the dictionary.
			catalogEntryDto.CatalogEntry[0].SerializedData = metaObjectSerialized.BinaryValue;
			this._catalogSystem.SaveCatalogEntry(catalogEntryDto);
            {
                // Meta objects are saved only after SaveCatalogEntry, so a newly created entry has
                // its stored id before its meta field values are written under it.
                var metaContext = this._metaDataContext.Clone();
                // Turned off so that the Language set in the loop, rather than the thread's
                // culture, decides which language each meta object is stored under.
                metaContext.UseCurrentThreadCulture = false;
                foreach (var key in languageDependentMetaObjects.Keys)
                {
                    metaContext.Language = key;
                    // The meta objects were built with the id the row had before the save. Each is
                    // pointed at the stored id before AcceptChanges, or a new entry's values would
                    // go under its temporary id.
                    languageDependentMetaObjects[key].ObjectId = catalogEntryDto.CatalogEntry[0].CatalogEntryId;
                    languageDependentMetaObjects[key].AcceptChanges(metaContext);
                }
            }
		}

        /// <summary>
        /// Ensures the DTO holds exactly one entry row that reflects the model's core fields. The
        /// row is reused when the entry exists and created when it does not.
        /// </summary>
        private void UpdateCatalogEntryRow(ref CatalogEntryDto entryDto, Entry catalogEntry)
		{
			CatalogEntryDto.CatalogEntryRow catalogEntryRow;
			if (entryDto == null || entryDto.CatalogEntry.Count == 0)
			{
				entryDto = new CatalogEntryDto();
				catalogEntryRow = entryDto.CatalogEntry.NewCatalogEntryRow();
			}
			else
			{
				catalogEntryRow = entryDto.CatalogEntry[0];
			}
			// The catalog is matched by exact, case-sensitive name. A missing catalog throws
			// before any row is changed.
			CatalogDto.CatalogRow catalogRow = this._catalogSystem.GetCatalogDto().Catalog.FirstOrDefault((CatalogDto.CatalogRow x) => x.Name.Equals(catalogEntry.Catalog));
			if (catalogRow == null)
			{
				throw new Exception(string.Format("Catalog {0} could not be found", catalogEntry.Catalog));
			}
			// This resolves through CatalogContext.MetaDataContext, not the context passed to the
			// constructor.
			MetaClass metaClass = MetaClass.Load(CatalogContext.MetaDataContext, catalogEntry.MetaClass);
			if (metaClass == null)
			{
				throw new Exception(string.Format("MetaClass {0} could not be found", catalogEntry.MetaClass));
			}
			// The model's ApplicationId wins. For example, null falls back to the current
			// application's id.
			catalogEntryRow.ApplicationId = (catalogEntry.ApplicationId.HasValue ? catalogEntry.ApplicationId.Value : AppContext.Current.ApplicationId);
			catalogEntryRow.CatalogId = catalogRow.CatalogId;
			catalogEntryRow.ClassTypeId = catalogEntry.EntryType;
			catalogEntryRow.Code = catalogEntry.Code;
            catalogEntryRow.EndDate = catalogEntry.EndDate;
			catalogEntryRow.IsActive = catalogEntry.IsActive;
			catalogEntryRow.MetaClassId = metaClass.Id;
			catalogEntryRow.Name = catalogEntry.Name;
            catalogEntryRow.StartDate = catalogEntry.StartDate;
            // Cleared here and rebuilt from the per-language meta objects just before the save.
            catalogEntryRow.SetSerializedDataNull();
			// Only a newly created row is detached, so an existing row is never added a second
			// time.
			if (catalogEntryRow.RowState == DataRowState.Detached)
			{
				entryDto.CatalogEntry.AddCatalogEntryRow(catalogEntryRow);
			}
		}

		/// <summary>
		/// Upserts one SEO row for each SeoInfo in the model. SEO rows already in the DTO but
		/// absent from the model are left untouched.
		/// </summary>
		private void UpdateCatalogItemSeo(ref CatalogEntryDto entryDto, Entry catalogEntry)
		{
			foreach (SeoInfo seoInfo in catalogEntry.SeoInfo)
			{
				// The key is language, URI and application id, so a changed URI makes a new row
				// rather than updating the old one.
				CatalogEntryDto.CatalogItemSeoRow catalogItemSeoRow = entryDto.CatalogItemSeo.FindByLanguageCodeUriApplicationId(seoInfo.LanguageCode, seoInfo.Uri, (catalogEntry.ApplicationId.HasValue ? catalogEntry.ApplicationId.Value : AppContext.Current.ApplicationId));
				if (catalogItemSeoRow == null)
				{
					catalogItemSeoRow = entryDto.CatalogItemSeo.NewCatalogItemSeoRow();
                    catalogItemSeoRow.ApplicationId = (catalogEntry.ApplicationId.HasValue ? catalogEntry.ApplicationId.Value : AppContext.Current.ApplicationId);
					catalogItemSeoRow.LanguageCode = seoInfo.LanguageCode;
					catalogItemSeoRow.Uri = seoInfo.Uri;
					// For a new entry this id is still the temporary one of the unsaved row; the
					// save replaces it with the stored id.
					catalogItemSeoRow.CatalogEntryId = entryDto.CatalogEntry[0].CatalogEntryId;
				}
				// These four values are overwritten on both new and existing rows.
				catalogItemSeoRow.UriSegment = seoInfo.UriSegment;
				catalogItemSeoRow.Keywords = seoInfo.Keywords;
				catalogItemSeoRow.Description = seoInfo.Description;
				catalogItemSeoRow.Title = seoInfo.Title;
				if (catalogItemSeoRow.RowState == DataRowState.Detached)
				{
					entryDto.CatalogItemSeo.AddCatalogItemSeoRow(catalogItemSeoRow);
				}
			}
		}

        /// <summary>
        /// Fills the entry's variation row. Only the first variation row in the DTO is ever
        /// updated.
        /// </summary>
        private void UpdateVariationRow(ref CatalogEntryDto entryDto, Entry catalogEntry)
		{
			if (catalogEntry.Variation == null)
			{
				throw new Exception(string.Format("Entry type is Variation but there is no corresponding object for entry {0}.", catalogEntry.Code));
			}
			CatalogEntryDto.VariationRow variationRow = (entryDto.Variation.Count > 0) ? entryDto.Variation[0] : null;
			if (variationRow == null)
			{
				variationRow = entryDto.Variation.NewVariationRow();
				variationRow.SetMerchantIdNull();
				variationRow.CatalogEntryId = entryDto.CatalogEntry[0].CatalogEntryId;
			}
			// PackageId and WarehouseId are set to fixed values, not taken from the model.
			variationRow.PackageId = 1;
			var taxCategory = this._taxCategories.TaxCategory.FirstOrDefault((CatalogTaxDto.TaxCategoryRow x) => x.Name.Equals(catalogEntry.Variation.TaxCategory, StringComparison.InvariantCultureIgnoreCase));
			// The tax category is matched by name, ignoring case. An unknown or empty name gives
			// id 0.
			variationRow.TaxCategoryId = ((taxCategory == null) ? 0 : taxCategory.TaxCategoryId);
			// The comparison is exact and case-sensitive: "Enabled" turns tracking on, while
			// "enabled" or any other text turns it off.
			variationRow.TrackInventory = catalogEntry.InventoryStatus.Equals("Enabled");
			variationRow.WarehouseId = 1;
			variationRow.MinQuantity = catalogEntry.Variation.MinQuantity;
			variationRow.MaxQuantity = catalogEntry.Variation.MaxQuantity;
			// The model's weight is cast to double for the row.
			variationRow.Weight = (double)catalogEntry.Variation.Weight;
			if (variationRow.RowState == DataRowState.Detached)
			{
				entryDto.Variation.AddVariationRow(variationRow);
			}
		}

		/// <summary>
		/// Builds one meta object per language, loading the stored one or creating a new one, and
		/// copies the model's user meta field values into it. Nothing is saved here; the caller
		/// serializes and stores the objects.
		/// </summary>
		private Dictionary<string, MetaObject> UpdateMetaFields(ref CatalogEntryDto entryDto, Entry catalogEntry, IPrincipal principal)
		{
			var catalogDto = this._catalogSystem.GetCatalogDto();
			var catalogRow = catalogDto.Catalog.FirstOrDefault(x => x.Name.Equals(catalogEntry.Catalog));
			if (catalogRow == null)
			{
				throw new Exception(string.Format("Catalog {0} could not be found", catalogEntry.Catalog));
			}
			var metaClass = MetaClass.Load(CatalogContext.MetaDataContext, catalogEntry.MetaClass);
			if (metaClass == null)
			{
				throw new Exception(string.Format("MetaClass {0} could not be found", catalogEntry.MetaClass));
			}
			string username = "EPiServer.Integration";
			// A null principal leaves the fixed name as the creator and modifier of new meta
			// objects.
			if (principal != null)
			{
				username = principal.Identity.Name;
			}
			var modelsByLang = new Dictionary<string, MetaObject>();
			// The language list comes from the first meta field only.
			var metaField = catalogEntry.MetaFields.FirstOrDefault();
			if (metaField == null)
			{
				return modelsByLang;
			}
			var metaContext = this._metaDataContext.Clone();
			metaContext.UseCurrentThreadCulture = false;
			// Distinct languages in order of first appearance. For example, data in en, sv and en
			// gives en and sv. A language that appears only in a later meta field is never
			// processed.
			var languages = metaField.Data.GroupBy(p => p.Language).Select(y => y.First().Language);
			foreach (string lang in languages)
			{
				metaContext.Language = lang;
				// For a new entry this id is still the row's unsaved one, so the load finds
				// nothing and a new object is built.
				var metaObject = MetaObject.Load(metaContext, entryDto.CatalogEntry[0].CatalogEntryId, entryDto.CatalogEntry[0].MetaClassId);
				if (metaObject == null)
				{
					DateTime now = DateTime.UtcNow;
					metaObject = new MetaObject(metaClass, entryDto.CatalogEntry[0].CatalogEntryId)
					{
						Created = now,
						CreatorId = username,
						Modified = now,
						ModifierId = username
					};
				}
				else
				{
					// Only the modified time changes on an existing object; the creator fields are
					// kept.
					metaObject.Modified = DateTime.UtcNow;
				}
				// get meta fields from which are in the data model for catalog meta class
				foreach (var mf in metaClass.MetaFields.Where(x => x.IsUser))
				{
					// Fields without multi-language values are written only for the catalog's
					// default language, so other languages leave them unset.
					if (mf.MultiLanguageValue || lang.Equals(catalogRow.DefaultLanguage))
					{
						// Model fields are matched by exact name. A class field with no model data
						// is left as loaded.
						var propData = catalogEntry.MetaFields.FirstOrDefault(x => x.Name.Equals(mf.Name));
						if (propData != null)
						{
							// Only this language's values are passed on, so one field can carry
							// different values per language.
							var attributes = propData.Data.Where(x => lang.Equals(x.Language));
							metaObject[mf.Name] = GetMetaFieldValue(mf, attributes);
						}
					}
				}
				// Languages are distinct, so Add never meets a duplicate key.
				modelsByLang.Add(lang, metaObject);
			}
			return modelsByLang;
		}
	}
}
