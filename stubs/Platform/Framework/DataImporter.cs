// Stand-in for the host platform's content data importer: reads a content package (XML, format below) into the content store.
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
    using EPiServer.DataAccess;
    using EPiServer.Framework.Blobs;
    using EPiServer.Security;

    // Package format: <Content><Item Type="assembly-qualified content type" ContentGuid="guid" ParentGuid="guid (optional)" Name="name">
    //   <Property Name="name">value</Property>... <Blob Extension=".jpg">base64</Blob> (media only)</Item>...</Content>
    // Items without a ParentGuid (or whose parent is not in the store) go under DestinationRoot; parents must come before children.
    // An item whose ContentGuid is already stored is updated in place.
    public class DataImporter : ITransferContext
    {
        public ContentReference DestinationRoot { get; set; }
        public Stream Stream { get; set; }
        public ITransferLog Log { get; } = new TransferLog();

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
            links[guid] = repository.Save(content, SaveAction.Publish, AccessLevel.NoAccess);
        }
    }
}
