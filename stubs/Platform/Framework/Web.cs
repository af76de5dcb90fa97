// Stand-in for the host platform's site definition, permanent links and web initialization module.
namespace EPiServer
{
    public class UrlBuilder
    {
        private readonly string _url;

        public UrlBuilder(string url)
        {
            _url = url;
        }

        public override string ToString() => _url;
    }
}

namespace EPiServer.Web
{
    using System;
    using System.Text.RegularExpressions;
    using EPiServer.Core;
    using EPiServer.Framework;
    using EPiServer.Framework.Initialization;
    using EPiServer.DataAccess;
    using EPiServer.Security;

    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; }

        public string Name { get; set; }
        public ContentReference StartPage { get; set; }
        public ContentReference GlobalAssetsRoot { get; set; }
    }

    public static class PermanentLinkUtility
    {
        private static readonly Regex LinkPattern = new Regex(@"/link/([0-9a-fA-F]{32})\.aspx", RegexOptions.CultureInvariant);

        // The content whose GUID is in a link such as "~/link/{guid:N}.aspx", otherwise the empty reference.
        public static ContentReference GetContentReference(UrlBuilder url)
        {
            var match = LinkPattern.Match(url?.ToString() ?? "");
            return match.Success ? InMemoryContentRepository.Find(Guid.ParseExact(match.Groups[1].Value, "N")) : ContentReference.EmptyReference;
        }
    }

    // Creates the site's root page (ContentReference.RootPage), its start page and the global assets folder.
    [InitializableModule]
    public class InitializationModule : IInitializableModule
    {
        public void Initialize(InitializationEngine context)
        {
            if (SiteDefinition.Current != null)
            {
                return;
            }
            var repository = new InMemoryContentRepository();
            repository.Save(new PageData { Name = "Root", ContentLink = ContentReference.RootPage, ContentGuid = Guid.NewGuid() }, SaveAction.Publish, AccessLevel.NoAccess);
            SiteDefinition.Current = new SiteDefinition
            {
                Name = "Site",
                StartPage = repository.Save(new PageData { Name = "Start", ParentLink = ContentReference.RootPage }, SaveAction.Publish, AccessLevel.NoAccess),
                GlobalAssetsRoot = repository.Save(new ContentFolder { Name = "Global Assets", ParentLink = ContentReference.RootPage }, SaveAction.Publish, AccessLevel.NoAccess)
            };
        }

        public void Uninitialize(InitializationEngine context)
        {
        }

        public void Preload(string[] parameters)
        {
        }
    }
}
