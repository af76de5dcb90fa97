// Stand-in for the host platform's content type, property definition and tab definition repositories: the content
// types are the content model classes of this stand-in, their property definitions are the classes' own settable
// properties, and tabs are kept in memory (filled by DataImporter from the packages it reads).
namespace EPiServer.DataAbstraction
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using EPiServer.Core;

    public class ContentType
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Type ModelType { get; set; }
    }

    public class PropertyDefinition
    {
        public int ContentTypeID { get; set; }
        public string Name { get; set; }
        public Type Type { get; set; }
    }

    public class TabDefinition
    {
        public string Name { get; set; }
        public int SortIndex { get; set; }
    }

    public interface IContentTypeRepository
    {
        IEnumerable<ContentType> List();
    }

    public interface IPropertyDefinitionRepository
    {
        IEnumerable<PropertyDefinition> List(int contentTypeId);
    }

    public interface ITabDefinitionRepository
    {
        IEnumerable<TabDefinition> List();
    }

    public class ContentTypeRepository : IContentTypeRepository
    {
        // The concrete content classes, numbered from 1 in name order.
        public IEnumerable<ContentType> List() => typeof(ContentBase).Assembly.GetTypes().Where(t => typeof(ContentBase).IsAssignableFrom(t) && !t.IsAbstract)
            .OrderBy(t => t.FullName, StringComparer.Ordinal).Select((t, i) => new ContentType { ID = i + 1, Name = t.Name, ModelType = t }).ToList();
    }

    public class PropertyDefinitionRepository : IPropertyDefinitionRepository
    {
        // The public settable properties the content type adds to ContentBase.
        public IEnumerable<PropertyDefinition> List(int contentTypeId)
        {
            var type = new ContentTypeRepository().List().FirstOrDefault(c => c.ID == contentTypeId)?.ModelType;
            return type == null ? new PropertyDefinition[0] : type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .Where(p => p.GetSetMethod() != null && p.DeclaringType != typeof(ContentBase)).Select(p => new PropertyDefinition { ContentTypeID = contentTypeId, Name = p.Name, Type = p.PropertyType }).ToList();
        }
    }

    public class TabDefinitionRepository : ITabDefinitionRepository
    {
        private static readonly List<TabDefinition> Tabs = new List<TabDefinition>();

        public IEnumerable<TabDefinition> List()
        {
            lock (Tabs)
            {
                return Tabs.OrderBy(t => t.SortIndex).Select(t => new TabDefinition { Name = t.Name, SortIndex = t.SortIndex }).ToList();
            }
        }

        // Adds the tab, or updates the one with the same name.
        internal static void Save(TabDefinition tab)
        {
            lock (Tabs)
            {
                Tabs.RemoveAll(t => t.Name == tab.Name);
                Tabs.Add(tab);
            }
        }
    }
}
