// Stand-in for host platform namespaces that the project imports but takes no type from.
namespace EPiServer.Core.Html.StringParsing
{
    internal static class FrameworkNamespaceMarker
    {
    }
}

namespace EPiServer.Enterprise.Transfer
{
    internal static class FrameworkNamespaceMarker
    {
    }
}

namespace EPiServer.Framework.Localization
{
    internal static class FrameworkNamespaceMarker
    {
    }
}

namespace Mediachase.Commerce.Notification
{
    internal static class FrameworkNamespaceMarker
    {
    }
}
