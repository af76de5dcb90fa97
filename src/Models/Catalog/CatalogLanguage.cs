namespace EPiServer.Integration.Models.Catalog
{
    /// <summary>
    /// Catalog language class
    /// </summary>
    public class CatalogLanguage
    {
        /// <summary>
        /// Gets or sets the language code
        /// </summary>
        public string LanguageCode { get; set; }

        /// <summary>
        /// Gets or sets the catalog code
        /// </summary>
        public string Catalog { get; set; }

        /// <summary>
        /// Gets or sets the uri segment
        /// </summary>
        public string UriSegment { get; set; }
    }
}
