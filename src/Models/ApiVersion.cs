/*
 * Plain pair of a component name and its version string, compared by ApiVersionComparer.
 */
namespace EPiServer.Integration.Models
{
    public class ApiVersion
    {
        public ApiVersion() { }

        public ApiVersion(string component, string version)
        {
            Component = component;
            Version = version;
        }

        public virtual string Component { get; set; }
        public virtual string Version { get; set; }
    }
}
