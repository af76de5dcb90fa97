/*
 * Creates or updates a catalog node from an integration model: the node row, its SEO rows and its
 * per-language meta field values. SaveCatalogNodeDto runs the steps in order. The node row and SEO
 * rows are written into the dto and saved first. Then one meta object per language is built from
 * the saved row's id and meta class, and each is committed on its own. Values are converted by the
 * inherited GetMetaFieldValue. An unknown catalog, meta class or parent node code throws before
 * anything is saved.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.Commerce.Core;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;
using EPiServer.Integration.Models.Catalog;
using CatalogNode = EPiServer.Integration.Models.Catalog.Node;

namespace EPiServer.Integration.Persistence
{
    internal class NodeModelCommitter : MetaDataModelCommitter
    {
        private readonly MetaDataContext _metaDataContext;
        private readonly ICatalogSystem _catalogSystem;
        private readonly CatalogNodeResponseGroup _fullResponseGroup;

        public NodeModelCommitter(MetaDataContext metaDataContext, ICatalogSystem catalogSystem)
        {
            _metaDataContext = metaDataContext;
            _catalogSystem = catalogSystem;
            _fullResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.CatalogNodeFull);
        }

        public void SaveCatalogNodeDto(CatalogNode catalogNode, IPrincipal principal)
        {
            // Yields null or an empty dto when no node has this code. UpdateCatalogNodeRow then
            // replaces it with a new dto, which is why the dto is passed by ref.
            var nodeDto = _catalogSystem.GetCatalogNodeDto(catalogNode.Code, _fullResponseGroup);

            UpdateCatalogNodeRow(ref nodeDto, catalogNode);
            UpdateCatalogItemSeo(ref nodeDto, catalogNode);
            // The node must be saved before UpdateMetaFields, which reads CatalogNodeId and
            // MetaClassId from the dto's first row to load or create each meta object.
            _catalogSystem.SaveCatalogNode(nodeDto);

            var metaObjects = UpdateMetaFields(ref nodeDto, catalogNode, principal);

            // A clone is used so that setting Language for each commit leaves the shared context
            // alone. UseCurrentThreadCulture is off so that the explicit Language is the one
            // applied.
            var mdc = _metaDataContext.Clone();
            mdc.UseCurrentThreadCulture = false;

            foreach (var language in metaObjects.Keys)
            {
                mdc.Language = language;
                metaObjects[language].AcceptChanges(mdc);
            }
        }

        private void UpdateCatalogNodeRow(ref CatalogNodeDto nodeDto, CatalogNode catalogNode)
        {
            CatalogNodeDto.CatalogNodeRow nodeRow;

            // A missing dto and a dto with no node rows are both treated as a new node.
            if (nodeDto == null || nodeDto.CatalogNode.Count == 0)
            {
                nodeDto = new CatalogNodeDto();
                nodeRow = nodeDto.CatalogNode.NewCatalogNodeRow();
            }
            else
            {
                nodeRow = nodeDto.CatalogNode[0];
            }

            // The catalog is matched by exact, case-sensitive name.
            var catalog = _catalogSystem.GetCatalogDto().Catalog.FirstOrDefault(x => x.Name.Equals(catalogNode.Catalog));

            if (catalog == null)
                throw new Exception(string.Format("Catalog {0} could not be found", catalogNode.Catalog));

            var metaClass = MetaClass.Load(CatalogContext.MetaDataContext, catalogNode.MetaClass);

            if (metaClass == null)
                throw new Exception(string.Format("MetaClass {0} could not be found", catalogNode.MetaClass));

            // An empty parent code means a top-level node; a parent code that matches no node
            // throws.
            var parentNode = string.IsNullOrEmpty(catalogNode.ParentNodeCode) ? null : _catalogSystem.GetCatalogNode(catalogNode.ParentNodeCode, new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.CatalogNode));

            if (parentNode == null && !string.IsNullOrEmpty(catalogNode.ParentNodeCode))
                throw new Exception(string.Format("Parent node {0} could not be found", catalogNode.ParentNodeCode));

            // Without an explicit application id, the current application's id is used; the SEO
            // rows below use the same rule.
            nodeRow.ApplicationId = catalogNode.ApplicationId.HasValue ? catalogNode.ApplicationId.Value : AppContext.Current.ApplicationId;
            nodeRow.CatalogId = catalog.CatalogId;
            nodeRow.Code = catalogNode.Code;
            nodeRow.EndDate = catalogNode.EndDate;
            nodeRow.IsActive = catalogNode.IsActive;
            nodeRow.MetaClassId = metaClass.Id;
            nodeRow.Name = catalogNode.Name;
            // 0 marks a top-level node.
            nodeRow.ParentNodeId = parentNode == null ? 0 : parentNode.CatalogNodeId;
            nodeRow.StartDate = catalogNode.StartDate;
            nodeRow.SortOrder = catalogNode.SortOrder;

            // New rows stay Detached until added. Rows loaded from the dto are already attached
            // and must not be added again.
            if (nodeRow.RowState == DataRowState.Detached)
            {
                nodeDto.CatalogNode.AddCatalogNodeRow(nodeRow);
            }
        }

        private void UpdateCatalogItemSeo(ref CatalogNodeDto nodeDto, CatalogNode catalogNode)
        {
            foreach (var seoInfo in catalogNode.SeoInfo)
            {
                // Lookup uses the same application id that new rows take.
                var seoRow = nodeDto.CatalogItemSeo.FindByLanguageCodeUriApplicationId(seoInfo.LanguageCode, seoInfo.Uri, catalogNode.ApplicationId.HasValue ? catalogNode.ApplicationId.Value : AppContext.Current.ApplicationId);

                if (seoRow == null)
                {
                    seoRow = nodeDto.CatalogItemSeo.NewCatalogItemSeoRow();
                    seoRow.ApplicationId = catalogNode.ApplicationId.HasValue ? catalogNode.ApplicationId.Value : AppContext.Current.ApplicationId;
                    seoRow.LanguageCode = seoInfo.LanguageCode;
                    seoRow.Uri = seoInfo.Uri;
                    seoRow.CatalogNodeId = nodeDto.CatalogNode[0].CatalogNodeId;
                }

                // These four values are overwritten on every save, including rows that already
                // existed.
                seoRow.UriSegment = seoInfo.UriSegment;
                seoRow.Keywords = seoInfo.Keywords;
                seoRow.Description = seoInfo.Description;
                seoRow.Title = seoInfo.Title;

                if (seoRow.RowState == DataRowState.Detached)
                {
                    nodeDto.CatalogItemSeo.AddCatalogItemSeoRow(seoRow);
                }
            }
        }

        private Dictionary<string, MetaObject> UpdateMetaFields(ref CatalogNodeDto nodeDto, CatalogNode catalogNode, IPrincipal principal)
        {
            var catalog = _catalogSystem.GetCatalogDto().Catalog.FirstOrDefault(x => x.Name.Equals(catalogNode.Catalog));

            if (catalog == null)
                throw new Exception(string.Format("Catalog {0} could not be found", catalogNode.Catalog));

            var metaClass = MetaClass.Load(CatalogContext.MetaDataContext, catalogNode.MetaClass);

            if (metaClass == null)
                throw new Exception(string.Format("MetaClass {0} could not be found", catalogNode.MetaClass));

            // The creator and modifier fall back to this fixed name when no principal is given.
            var modifier = "EPiServer.Integration";
            if (principal != null)
            {
                modifier = principal.Identity.Name;
            }

            var metaObjects = new Dictionary<string, MetaObject>();
            // Languages are taken only from the first meta field's data, so a language that
            // appears only in other fields gets no meta object. With no meta fields, the empty
            // dictionary is returned and nothing is committed.
            var metaField = catalogNode.MetaFields.FirstOrDefault();
            if (metaField == null)
            {
                return metaObjects;
            }

            var mdc = _metaDataContext.Clone();
            mdc.UseCurrentThreadCulture = false;

            // GroupBy yields each language once, so the Add below never meets a duplicate key.
            foreach (var language in metaField.Data.GroupBy(p => p.Language).Select(y => y.First().Language))
            {
                mdc.Language = language;

                var metaObject = MetaObject.Load(mdc, nodeDto.CatalogNode[0].CatalogNodeId, nodeDto.CatalogNode[0].MetaClassId);
                // Null means no meta object exists yet for this node in this language. A new one
                // is created with creation and modification stamps set to the same UTC time.
                if (metaObject == null)
                {
                    var now = DateTime.UtcNow;

                    metaObject = new MetaObject(metaClass, nodeDto.CatalogNode[0].CatalogNodeId)
                    {
                        Created = now,
                        CreatorId = modifier,
                        Modified = now,
                        ModifierId = modifier
                    };
                }
                else
                {
                    metaObject.Modified = DateTime.UtcNow;
                }

                foreach (var mf in metaClass.MetaFields.Where(x => x.IsUser))
                {
                    // A field without per-language values is written only while processing the
                    // catalog's default language, compared case-sensitively. For example, with
                    // default "en", such a field is skipped for "sv".
                    if (!mf.MultiLanguageValue && !language.Equals(catalog.DefaultLanguage))
                    {
                        continue;
                    }

                    var metaFieldProperty = catalogNode.MetaFields.FirstOrDefault(x => x.Name.Equals(mf.Name));
                    // Fields the model does not mention are left unchanged. A field that is
                    // mentioned but has no data in this language is set to null, because
                    // GetMetaFieldValue returns null for empty text.
                    if (metaFieldProperty == null)
                    {
                        continue;
                    }

                    var dataCollection = metaFieldProperty.Data.Where(x => language.Equals(x.Language));
                    metaObject[mf.Name] = GetMetaFieldValue(mf, dataCollection);
                }

                metaObjects.Add(language, metaObject);
            }

            return metaObjects;
        }
    }
}
