// Stand-in for the host platform's framework configuration: the application data folder.
namespace EPiServer.Framework.Configuration
{
    using System;
    using System.IO;
    using System.Web.Hosting;

    public class EPiServerFrameworkSection
    {
        private static readonly Lazy<EPiServerFrameworkSection> Lazy = new Lazy<EPiServerFrameworkSection>(() => new EPiServerFrameworkSection());

        public static EPiServerFrameworkSection Instance => Lazy.Value;

        public AppDataElement AppData { get; } = new AppDataElement();
    }

    public class AppDataElement
    {
        // Absolute and existing: the site's App_Data under ASP.NET, otherwise App_Data under the application base folder.
        public string BasePath
        {
            get
            {
                var path = HostingEnvironment.IsHosted ? HostingEnvironment.MapPath("~/App_Data") : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data");
                return Directory.CreateDirectory(Path.GetFullPath(path)).FullName;
            }
        }
    }
}
