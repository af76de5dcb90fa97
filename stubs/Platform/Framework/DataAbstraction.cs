// Stand-in for the host platform's content type, property definition and tab definition repositories: this stand-in has no content type registry, so they are empty.
namespace EPiServer.DataAbstraction
{
    public interface IContentTypeRepository
    {
    }

    public interface IPropertyDefinitionRepository
    {
    }

    public interface ITabDefinitionRepository
    {
    }

    public class ContentTypeRepository : IContentTypeRepository
    {
    }

    public class PropertyDefinitionRepository : IPropertyDefinitionRepository
    {
    }

    public class TabDefinitionRepository : ITabDefinitionRepository
    {
    }
}
