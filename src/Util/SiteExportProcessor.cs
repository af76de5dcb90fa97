using System;
using EPiServer.DataAbstraction;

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
            throw new NotImplementedException();
        }
    }
}
