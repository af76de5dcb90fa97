// Stand-in for the host platform's content data importer and exporter: a content package (XML, format below) read into
// and written from the content store.
namespace EPiServer.Core.Transfer
{
    using System.Collections.Generic;

    public interface ITransferLog
    {
        IList<string> Errors { get; }
        IList<string> Warnings { get; }
    }

    public interface ITransferContext
    {
        ITransferLog Log { get; }
    }

    public class TransferLog : ITransferLog
    {
        public IList<string> Errors { get; } = new List<string>();
        public IList<string> Warnings { get; } = new List<string>();
    }
}

namespace EPiServer.Enterprise
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using EPiServer.Core;
    using EPiServer.Core.Transfer;
    using EPiServer.DataAbstraction;
    using EPiServer.DataAccess;
    using EPiServer.Framework.Blobs;
    using EPiServer.Security;

    // Package format: <Content><ContentType Name="name" Type="assembly-qualified model type"/>...
    //   <PropertyDefinition ContentType="name" Name="name" Type="type name"/>... <Tab Name="name" SortIndex="0"/>...
    //   <Item Type="assembly-qualified content type" ContentGuid="guid" ParentGuid="guid (optional)" Name="name">
    //   <Property Name="name">value</Property>... <Blob Extension=".jpg">base64</Blob> (media only)</Item>...</Content>
    // Items without a ParentGuid (or whose parent is not in the store) go under DestinationRoot; parents must come before children.
    // An item whose ContentGuid is already stored is updated in place.
    public class DataImporter : ITransferContext
    {
        public ContentReference DestinationRoot { get; set; }
        public Stream Stream { get; set; }
        public ITransferLog Log { get; } = new TransferLog();

        /// <summary>
        /// Reads one plain XML document from Stream, whereas the platform's export packages are zip
        /// archives.
        /// </summary>
        public void Import()
        {
            XDocument document;
            try
            {
                using (Stream)
                {
                    document = XDocument.Load(Stream);
                }
            }
            catch (Exception ex)
            {
                Log.Errors.Add("The package could not be read: " + ex.Message);
                return;
            }
            if (document.Root.Name != "Content")
            {
                Log.Errors.Add($"The package is not a content package: its root is <{document.Root.Name}>.");
                return;
            }
            foreach (var contentType in document.Root.Elements("ContentType").Where(t => Type.GetType((string)t.Attribute("Type") ?? "") == null))
            {
                Log.Warnings.Add($"Content type \"{(string)contentType.Attribute("Name")}\" is not known here.");
            }
            foreach (var tab in document.Root.Elements("Tab"))
            {
                TabDefinitionRepository.Save(new TabDefinition { Name = (string)tab.Attribute("Name"), SortIndex = (int?)tab.Attribute("SortIndex") ?? 0 });
            }
            var repository = new InMemoryContentRepository();
            var links = new Dictionary<Guid, ContentReference>();
            foreach (var element in document.Root.Elements("Item"))
            {
                try
                {
                    ImportItem(repository, element, links);
                }
                catch (Exception ex)
                {
                    Log.Errors.Add($"Item \"{(string)element.Attribute("Name")}\" could not be imported: {ex.Message}");
                }
            }
        }

        private void ImportItem(InMemoryContentRepository repository, XElement element, Dictionary<Guid, ContentReference> links)
        {
            var type = Type.GetType((string)element.Attribute("Type"), true);
            var guid = Guid.Parse((string)element.Attribute("ContentGuid"));
            var parentGuid = (string)element.Attribute("ParentGuid");
            var parent = DestinationRoot;
            if (!string.IsNullOrEmpty(parentGuid))
            {
                var g = Guid.Parse(parentGuid);
                var found = links.TryGetValue(g, out var l) ? l : InMemoryContentRepository.Find(g);
                if (ContentReference.IsNullOrEmpty(found))
                {
                    Log.Warnings.Add($"Parent {g} of item {guid} not found; the item goes under the destination root.");
                }
                else
                {
                    parent = found;
                }
            }
            var existing = InMemoryContentRepository.Find(guid);
            ContentBase content;
            if (ContentReference.IsNullOrEmpty(existing))
            {
                content = (ContentBase)Activator.CreateInstance(type);
                content.ContentGuid = guid;
            }
            else
            {
                repository.TryGet(existing, out content);
            }
            content.Name = (string)element.Attribute("Name");
            content.ParentLink = parent;
            foreach (var p in element.Elements("Property"))
            {
                var property = type.GetProperty((string)p.Attribute("Name"));
                if (property?.GetSetMethod() == null)
                {
                    Log.Warnings.Add($"Property \"{(string)p.Attribute("Name")}\" of {type.FullName} is not settable; skipped.");
                    continue;
                }
                var t = property.PropertyType;
                property.SetValue(content, t == typeof(Guid) ? Guid.Parse(p.Value) : Convert.ChangeType(p.Value, t, System.Globalization.CultureInfo.InvariantCulture));
            }
            var blob = element.Element("Blob");
            if (blob != null && content is MediaData media)
            {
                media.BinaryData = new BlobFactory().CreateBlob(media.BinaryDataContainer, (string)blob.Attribute("Extension") ?? ".blob");
                media.BinaryData.Write(new MemoryStream(Convert.FromBase64String(blob.Value)));
            }
            // Saved with AccessLevel.NoAccess, which the repository stub ignores, so the import
            // checks no access.
            links[guid] = repository.Save(content, SaveAction.Publish, AccessLevel.NoAccess);
        }
    }

    // Writes the content types, property definitions, tabs and content handed to it as a package in the format above,
    // which DataImporter reads. Contents must come parents first; an item whose parent is not exported gets no ParentGuid.
    public class DataExporter
    {
        public IList<ContentType> ContentTypes { get; } = new List<ContentType>();
        public IList<PropertyDefinition> PropertyDefinitions { get; } = new List<PropertyDefinition>();
        public IList<TabDefinition> TabDefinitions { get; } = new List<TabDefinition>();
        public IList<IContent> Contents { get; } = new List<IContent>();
        public Stream Stream { get; set; }

        public void Export()
        {
            var root = new XElement("Content");
            root.Add(ContentTypes.Select(t => new XElement("ContentType", new XAttribute("Name", t.Name), new XAttribute("Type", t.ModelType.AssemblyQualifiedName))));
            root.Add(PropertyDefinitions.Select(p => new XElement("PropertyDefinition", new XAttribute("ContentType", ContentTypes.FirstOrDefault(t => t.ID == p.ContentTypeID)?.Name ?? ""),
                new XAttribute("Name", p.Name), new XAttribute("Type", p.Type.FullName))));
            root.Add(TabDefinitions.Select(t => new XElement("Tab", new XAttribute("Name", t.Name), new XAttribute("SortIndex", t.SortIndex))));
            var guids = Contents.ToDictionary(c => c.ContentLink, c => c.ContentGuid);
            foreach (var content in Contents)
            {
                var item = new XElement("Item", new XAttribute("Type", content.GetType().AssemblyQualifiedName), new XAttribute("ContentGuid", content.ContentGuid), new XAttribute("Name", content.Name ?? ""));
                if (content.ParentLink != null && guids.TryGetValue(content.ParentLink, out var parent))
                {
                    item.SetAttributeValue("ParentGuid", parent);
                }
                foreach (var property in content.GetType().GetProperties().Where(p => p.GetSetMethod() != null && p.DeclaringType != typeof(ContentBase) && p.GetIndexParameters().Length == 0))
                {
                    var value = property.GetValue(content);
                    if (value != null && (value is string || value is Guid || value is IConvertible))
                    {
                        item.Add(new XElement("Property", new XAttribute("Name", property.Name), Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)));
                    }
                }
                if (content is MediaData media && media.BinaryData != null)
                {
                    var bytes = new MemoryStream();
                    using (var data = media.BinaryData.OpenRead())
                    {
                        data.CopyTo(bytes);
                    }
                    item.Add(new XElement("Blob", new XAttribute("Extension", Path.GetExtension(media.BinaryData.ID.AbsolutePath)), Convert.ToBase64String(bytes.ToArray())));
                }
                root.Add(item);
            }
            new XDocument(root).Save(Stream);
        }
    }
}
