// Stand-in for the host platform's catalog import/export jobs and asset link import job.
namespace Mediachase.Commerce.Catalog.ImportExport
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading;
    using Mediachase.Commerce.BackgroundTasks;

    public class ImportJob : IBackgroundTask
    {
        public static readonly string DefaultXmlFileInZip = "Catalog.xml";

        private readonly Guid _applicationId;
        private readonly string _sourceZipFile;
        private readonly string _xmlFileInZip;
        private readonly bool _isModelsAvailable;

        public ImportJob(Guid applicationId, string sourceZipFile, string xmlFileInZip, bool isModelsAvailable)
        {
            _applicationId = applicationId;
            _sourceZipFile = sourceZipFile;
            _xmlFileInZip = xmlFileInZip;
            _isModelsAvailable = isModelsAvailable;
        }

        public Type BackgroundTaskType => typeof(ImportJob);

        public IDictionary<string, string> TaskArguments => new Dictionary<string, string>
        {
            { "ApplicationId", _applicationId.ToString() },
            { "SourceZipFile", _sourceZipFile },
            { "XmlFileInZip", _xmlFileInZip },
            { "IsModelsAvailable", _isModelsAvailable.ToString() }
        };

        public bool Execute(Action<IBackgroundTaskMessage> addMessage, CancellationToken cancellationToken) =>
            throw new NotSupportedException("not yet");
    }

    public class CatalogImportExport
    {
        public void Export(string catalogName, Stream output, string baseFilePath) => throw new NotSupportedException("not yet");
    }
}

namespace Mediachase.Commerce.Assets.ImportExport
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using Mediachase.Commerce.BackgroundTasks;
    using Mediachase.Commerce.Catalog;
    using Mediachase.Commerce.Catalog.Managers;
    using EPiServer.ServiceLocation;

    // Reads SourceXmlFile, in this format, and links the assets to catalog entries and nodes:
    // <AssetLinks><Entry Code="code"><Asset Key="asset key" Type="type" GroupName="group" SortOrder="0"/>...</Entry><Node Code="code">...</Node></AssetLinks>
    // A link whose key the item already has is updated when OverwriteDuplicates is "true", otherwise left as it is.
    public class AssetImportJob : IBackgroundTask
    {
        private const string Stage = "Import asset links";

        public AssetImportJob(IDictionary<string, string> arguments)
        {
            TaskArguments = new Dictionary<string, string>(arguments, StringComparer.OrdinalIgnoreCase);
            if (!TaskArguments.ContainsKey("SourceXmlFile"))
            {
                throw new ArgumentException("SourceXmlFile not found in arguments.", nameof(arguments));
            }
        }

        public Type BackgroundTaskType => typeof(AssetImportJob);

        public IDictionary<string, string> TaskArguments { get; }

        public bool Execute(Action<IBackgroundTaskMessage> addMessage, CancellationToken cancellationToken)
        {
            var overwrite = TaskArguments.TryGetValue("OverwriteDuplicates", out var o) && string.Equals(o, "true", StringComparison.OrdinalIgnoreCase);
            var items = XDocument.Load(TaskArguments["SourceXmlFile"]).Root.Elements().Where(e => e.Name == "Entry" || e.Name == "Node").ToList();
            var catalog = ServiceLocator.Current.GetInstance<ICatalogSystem>();
            bool ok = true;
            for (int i = 0; i < items.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = items[i];
                var code = (string)item.Attribute("Code");
                var links = item.Elements("Asset").Select(a => new AssetLink(a)).ToList();
                bool found = item.Name == "Entry" ? LinkEntry(catalog, code, links, overwrite) : LinkNode(catalog, code, links, overwrite);
                if (found)
                {
                    addMessage(new TaskInfoMessage($"{item.Name} \"{code}\": {links.Count} asset link(s) processed.", Stage, 0, 1, i + 1, items.Count));
                }
                else
                {
                    ok = false;
                    addMessage(new TaskWarningMessage($"{item.Name} \"{code}\" not found.", Stage, 0, 1, i + 1, items.Count, null));
                }
            }
            return ok;
        }

        private static bool LinkEntry(ICatalogSystem catalog, string code, List<AssetLink> links, bool overwrite)
        {
            var dto = catalog.GetCatalogEntryDto(code, new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.Assets));
            if (dto.CatalogEntry.Count == 0)
            {
                return false;
            }
            var entry = dto.CatalogEntry[0];
            foreach (var link in links)
            {
                var row = dto.CatalogItemAsset.FirstOrDefault(r => r.RowState != System.Data.DataRowState.Deleted && r.AssetKey == link.Key);
                if (row == null)
                {
                    dto.CatalogItemAsset.AddCatalogItemAssetRow(0, entry, link.Type, link.Key, link.GroupName, link.SortOrder);
                }
                else if (overwrite)
                {
                    row.AssetType = link.Type;
                    row.GroupName = link.GroupName;
                    row.SortOrder = link.SortOrder;
                }
            }
            catalog.SaveCatalogEntry(dto);
            return true;
        }

        private static bool LinkNode(ICatalogSystem catalog, string code, List<AssetLink> links, bool overwrite)
        {
            var dto = catalog.GetCatalogNodeDto(code, new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.Assets));
            if (dto.CatalogNode.Count == 0)
            {
                return false;
            }
            var node = dto.CatalogNode[0];
            foreach (var link in links)
            {
                var row = dto.CatalogItemAsset.FirstOrDefault(r => r.RowState != System.Data.DataRowState.Deleted && r.AssetKey == link.Key);
                if (row == null)
                {
                    dto.CatalogItemAsset.AddCatalogItemAssetRow(node, 0, link.Type, link.Key, link.GroupName, link.SortOrder);
                }
                else if (overwrite)
                {
                    row.AssetType = link.Type;
                    row.GroupName = link.GroupName;
                    row.SortOrder = link.SortOrder;
                }
            }
            catalog.SaveCatalogNode(dto);
            return true;
        }

        private class AssetLink
        {
            public AssetLink(XElement e)
            {
                Key = (string)e.Attribute("Key");
                Type = (string)e.Attribute("Type") ?? "episerver.core.imagefile";
                GroupName = (string)e.Attribute("GroupName") ?? "default";
                SortOrder = (int?)e.Attribute("SortOrder") ?? 0;
            }

            public string Key { get; }
            public string Type { get; }
            public string GroupName { get; }
            public int SortOrder { get; }
        }
    }
}
