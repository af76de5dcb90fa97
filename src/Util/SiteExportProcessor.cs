/*
 * Fills an EPiServer DataExporter in order: optionally the content below the start page, then
 * content types, their property definitions and the tab definitions. It then streams the package
 * into a new uniquely named file under the framework's AppData base path. Content must be
 * collected before types, because the dependency filter reads exporter.Contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Framework.Configuration;
using EPiServer.Web;

namespace EPiServer.Integration.Util
{
    /// <summary>
    /// Writes the parts of the site that the SiteExport flags select into a package file and
    /// returns its path.
    /// </summary>
    internal class SiteExportProcessor
    {
        private readonly IPropertyDefinitionRepository _propertyDefinitionRepository;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly ITabDefinitionRepository _tabDefinitionRepository;
        private readonly IContentRepository _contentRepository;

        public SiteExportProcessor(IPropertyDefinitionRepository propertyDefinitionRepository, IContentTypeRepository contentTypeRepository,
            ITabDefinitionRepository tabDefinitionRepository, IContentRepository contentRepository)
        {
            _propertyDefinitionRepository = propertyDefinitionRepository;
            _contentTypeRepository = contentTypeRepository;
            _tabDefinitionRepository = tabDefinitionRepository;
            _contentRepository = contentRepository;
        }

        public string ExportSite(SiteExport typesToExport)
        {
            var exporter = new DataExporter();
            // The content types are listed once, up front, and the type selection below reuses
            // this list.
            var contentTypes = _contentTypeRepository.List().ToList();
            if (typesToExport.HasFlag(SiteExport.ExportPages))
            {
                foreach (var link in _contentRepository.GetDescendents(SiteDefinition.Current.StartPage))
                {
                    // Content that TryGet cannot load is skipped without error rather than
                    // stopping the export.
                    if (_contentRepository.TryGet(link, out IContent content))
                    {
                        exporter.Contents.Add(content);
                    }
                }
            }

            // The dependencies are the types of the exported content.
            var types = typesToExport.HasFlag(SiteExport.ExportContentTypes) ? contentTypes
                : typesToExport.HasFlag(SiteExport.ExportContentTypeDependencies) ? contentTypes.Where(t => exporter.Contents.Any(c => c.GetType() == t.ModelType)).ToList()
                : new List<ContentType>();
            // ExportContentTypes wins over ExportContentTypeDependencies. With only the dependency
            // flag, a type is kept when some exported content has exactly its ModelType as runtime
            // type. If ExportPages is not set, Contents is empty and no type is kept.
            foreach (var type in types)
            {
                exporter.ContentTypes.Add(type);
                // Property definitions are gathered only for the types chosen above. For example,
                // flags of ExportPropertySettings alone give an empty type list and so no
                // definitions.
                if (typesToExport.HasFlag(SiteExport.ExportPropertySettings))
                {
                    foreach (var property in _propertyDefinitionRepository.List(type.ID))
                    {
                        exporter.PropertyDefinitions.Add(property);
                    }
                }
            }

            if (typesToExport.HasFlag(SiteExport.ExportTabDefinitions))
            {
                foreach (var tab in _tabDefinitionRepository.List())
                {
                    exporter.TabDefinitions.Add(tab);
                }
            }

            // Frames, categories, dynamic properties and visitor groups have no store on this platform: nothing to write.
            var path = Path.Combine(EPiServerFrameworkSection.Instance.AppData.BasePath, "SiteExport_" + Guid.NewGuid().ToString("N") + ".episerverdata");
            // A GUID in "N" form (32 hex digits, no hyphens) gives each export its own file. The
            // file is not deleted here, so whoever receives the path owns it.
            using (var stream = File.Create(path))
            {
                // The stream must be set before Export runs. The using block closes the file when
                // Export returns or throws.
                exporter.Stream = stream;
                exporter.Export();
            }

            return path;
        }
    }
}
