/*
 * Builds the API's node model from a commerce catalog node, using the catalog system and the
 * meta-data store. GetCatalogNodes maps every node of one catalog through CreateNodeModel.
 * CreateNodeModel fills in the catalog name, meta class, parent link and scalar fields. It then
 * passes the model to InitializeCollections, which adds SEO entries, per-language meta fields,
 * child links, asset links and linked entries. Building one node makes several catalog lookups.
 */
using EPiServer.Integration.Models;
using EPiServer.Integration.Models.Catalog;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.MetaDataPlus;
using Mediachase.MetaDataPlus.Configurator;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Integration.Construction
{
    /// <summary>
    /// GetValues, which InitializeCollections calls for each user meta field, comes from the
    /// MetaDataModelFactory base class.
    /// </summary>
    public class NodeModelFactory : MetaDataModelFactory
    {
        private readonly MetaDataContext _metaDataContext;
        private readonly ICatalogSystem _catalogSystem;

        public NodeModelFactory(MetaDataContext metaDataContext, ICatalogSystem catalogSystem)
        {
            _metaDataContext = metaDataContext;
            _catalogSystem = catalogSystem;
        }

        public List<EPiServer.Integration.Models.Catalog.Node> GetCatalogNodes(int catalogId, string languageCode)
        {
            // The same language is passed to every node; a null or empty value makes each node's
            // meta fields cover all catalog languages.
            return _catalogSystem.GetCatalogNodes(catalogId).CatalogNode.Select(x => CreateNodeModel(x, languageCode)).ToList();
        }

        public EPiServer.Integration.Models.Catalog.Node CreateNodeModel(CatalogNode node, string language)
        {
            var model = new EPiServer.Integration.Models.Catalog.Node();

            // Only the first catalog row's name is used; with no DTO or no rows, Catalog stays
            // unset.
            var catalogDto = _catalogSystem.GetCatalogDto(node.CatalogId);
            if (catalogDto != null && catalogDto.Catalog.Count > 0)
            {
                model.Catalog = catalogDto.Catalog.First().Name;
            }

            // The node DTO is read again by id because MetaClassId and SortOrder are taken from
            // its first row rather than from the CatalogNode object.
            var catalogNodeDto = _catalogSystem.GetCatalogNodeDto(node.CatalogNodeId);
            var metaClass = MetaClass.Load(_metaDataContext, catalogNodeDto.CatalogNode.First().MetaClassId);

            // When metaClass is null the model gets no MetaClass name and InitializeCollections
            // skips meta fields.
            if (metaClass != null)
            {
                model.MetaClass = metaClass.Name;
            }

            // A parent is looked up only for a positive ParentNodeId; otherwise, or if the lookup
            // returns null, ParentNode and ParentNodeCode stay unset. Links use the node code, so
            // a parent with code "shoes" gives Href "/episerverapi/commerce/nodes/shoes".
            if (node.ParentNodeId > 0)
            {
                var parentNode = _catalogSystem.GetCatalogNode(node.ParentNodeId);
                if (parentNode != null)
                {
                    model.ParentNode = new ResourceLink()
                    {
                        Title = parentNode.Name,
                        Href = string.Format("/episerverapi/commerce/nodes/{0}", parentNode.ID),
                        Type = "CatalogNode"
                    };
                    model.ParentNodeCode = parentNode.ID;
                }
            }

            model.Code = node.ID;
            model.EndDate = node.EndDate;
            model.IsActive = node.IsActive;
            model.Name = node.Name;
            model.StartDate = node.StartDate;
            model.SortOrder = catalogNodeDto.CatalogNode.First().SortOrder;

            InitializeCollections(model, node, language, metaClass, catalogDto);
            return model;
        }

        /// <summary>
        /// Each collection is assigned only when its source has items, so an empty source leaves
        /// that model property at its default rather than an empty list.
        /// </summary>
        private void InitializeCollections(EPiServer.Integration.Models.Catalog.Node model, CatalogNode node, string language, MetaClass metaClass, CatalogDto catalog)
        {

            if (node.SeoInfo != null && node.SeoInfo.Length > 0)
            {
                model.SeoInfo = node.SeoInfo.Select(x => new SeoInfo()
                {
                    Title = x.Title,
                    Description = x.Description,
                    Keywords = x.Keywords,
                    LanguageCode = x.LanguageCode,
                    Uri = x.Uri,
                    UriSegment = x.UriSegment
                }).ToList();
            }

            // Populate the meta fields
            if (metaClass != null)
            {
                // Language and UseCurrentThreadCulture are changed on the cloned context, not on
                // the injected _metaDataContext that other calls use.
                var metaDataContext = _metaDataContext.Clone();
                metaDataContext.UseCurrentThreadCulture = false;

                // Holds one MetaObject per language with case-insensitive keys; a language that
                // appears twice, even in different case, makes Add throw.
                var metaObjects = new Dictionary<string, MetaObject>(StringComparer.OrdinalIgnoreCase);

                // A given language loads only that one; a null or empty language loads every
                // catalog language, e.g. "en" and "sv" give two loads keyed "en" and "sv".
                var languages = string.IsNullOrEmpty(language) ? catalog.CatalogLanguage.Select(x => x.LanguageCode).ToList() : new List<string> { language };
                foreach (var languageCode in languages)
                {
                    metaDataContext.Language = languageCode;
                    var metaObject = MetaObject.Load(metaDataContext, node.CatalogNodeId, metaClass.Name);
                    metaObjects.Add(languageCode, metaObject);
                }

                // Only fields with IsUser set are exported, each with its Data taken from
                // GetValues over all loaded language objects.
                model.MetaFields = metaClass.MetaFields.Where(x => x.IsUser).Select(x => new MetaFieldProperty()
                {
                    Name = x.Name,
                    Type = x.DataType.ToString(),
                    Data = GetValues(x, metaObjects)
                }).ToList();
            }

            if (node.Children != null && node.Children.CatalogNode.Length > 0)
            {
                model.Children = node.Children.CatalogNode.Select(x => new ResourceLink()
                {
                    Title = x.Name,
                    Href = string.Format("/episerverapi/commerce/nodes/{0}", x.ID),
                    Type = "CatalogNode"
                }).ToList();
            }
            
            // Asset links nest under the owning node's code, e.g. node "shoes" with key "img1" and
            // type "image" gives "/episerverapi/commerce/nodes/shoes/assets/img1/image".
            if (node.Assets != null && node.Assets.Length > 0)
            {
                model.Assets = node.Assets.Select(x => new ResourceLink()
                {
                    Title = x.AssetKey,
                    Href = string.Format("/episerverapi/commerce/nodes/{0}/assets/{1}/{2}", node.ID, x.AssetKey, x.AssetType),
                    Type = "Asset"
                }).ToList();
            }
            
            var respGroup = new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.NodeEntry);
            var relations = _catalogSystem.GetCatalogRelationDto(0,
                                                                 node.CatalogNodeId,
                                                                 0,
                                                                 string.Empty,
                                                                 respGroup);

            if (relations.NodeEntryRelation != null && relations.NodeEntryRelation.Count > 0)
            {
                var entryRespGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryInfo);
                var entries = new List<ResourceLink>();
                
                foreach (var relation in relations.NodeEntryRelation)
                {
                    // Makes one call per relation, asking only for CatalogEntryInfo; null entries
                    // are skipped, so Entries can be an empty list.
                    var entry = _catalogSystem.GetCatalogEntry(relation.CatalogEntryId, entryRespGroup);
                    if (entry != null)
                    {
                        entries.Add(new ResourceLink()
                        {
                            Title = entry.Name,
                            Href = string.Format("/episerverapi/commerce/entries/{0}", entry.ID),
                            Type = "CatalogEntry"
                        });
                    }
                }

                model.Entries = entries;
            }
        }
    }
}
