// Stand-in for the host platform's catalog import/export jobs and asset link import job.
namespace Mediachase.Commerce.Catalog.ImportExport
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Threading;
    using System.Xml.Linq;
    using EPiServer.ServiceLocation;
    using Mediachase.Commerce.BackgroundTasks;
    using Mediachase.Commerce.Catalog.Dto;
    using Mediachase.Commerce.Catalog.Managers;
    using Mediachase.Commerce.Catalog.Objects;
    using Mediachase.MetaDataPlus;
    using Mediachase.MetaDataPlus.Configurator;

    // Catalog XML (written by CatalogImportExport.Export, read by ImportJob); items refer to each other by code, never by id:
    // <Catalog Name=".." (other catalog columns)><Language LanguageCode UriSegment/>
    //   <Node Code Name ParentCode ...><Seo .../><Asset .../><Meta Language Name>value</Meta></Node>...
    //   <Entry Code Name ClassTypeId ...><Seo/><Asset/><Variation .../><Meta/></Entry>...
    //   <NodeRelation ParentCode ChildCode SortOrder/> <NodeEntryRelation NodeCode EntryCode SortOrder/>
    //   <EntryRelation ParentCode ChildCode RelationTypeId Quantity GroupName SortOrder/>
    //   <Association EntryCode Name Description SortOrder><Item EntryCode SortOrder AssociationTypeId/></Association></Catalog>
    // Row values are attributes named after the DTO columns; multi-value meta values are joined with '|'.
    internal static class CatalogXml
    {
        public static readonly CatalogEntryResponseGroup EntryGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryFull);
        public static readonly CatalogNodeResponseGroup NodeGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.CatalogNodeFull);

        public static ICatalogSystem System => ServiceLocator.Current.GetInstance<ICatalogSystem>();

        // The row's columns as attributes, except ids, binary data, nulls and the names given.
        public static XElement Write(string name, DataRow row, params string[] skip)
        {
            var e = new XElement(name);
            foreach (DataColumn c in row.Table.Columns)
            {
                if (!c.AutoIncrement && !skip.Contains(c.ColumnName) && row[c] != DBNull.Value && c.DataType != typeof(byte[]))
                {
                    e.SetAttributeValue(c.ColumnName, Format(row[c]));
                }
            }
            return e;
        }

        // Sets the row's columns from the element's attributes of the same names, except ids and binary data.
        public static T Read<T>(T row, XElement e) where T : DataRow
        {
            foreach (DataColumn c in row.Table.Columns)
            {
                var a = e.Attribute(c.ColumnName);
                if (a != null && !c.AutoIncrement && c.DataType != typeof(byte[]))
                {
                    row[c] = c.DataType == typeof(Guid) ? Guid.Parse(a.Value)
                        : c.DataType == typeof(DateTime) ? DateTime.Parse(a.Value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind)
                        : Convert.ChangeType(a.Value, c.DataType, CultureInfo.InvariantCulture);
                }
            }
            return row;
        }

        // Adds the row, or copies it over the stored row with the same key.
        public static void Upsert(DataTable table, DataRow row)
        {
            var existing = table.Rows.Find(table.PrimaryKey.Select(c => row[c]).ToArray());
            if (existing == null)
            {
                table.Rows.Add(row);
            }
            else
            {
                existing.ItemArray = row.ItemArray;
            }
        }

        public static string Format(object value) => value is DateTime d ? d.ToString("o", CultureInfo.InvariantCulture)
            : value is MetaDictionaryItem item ? item.Value
            : value is MetaDictionaryItem[] items ? string.Join("|", items.Select(i => i.Value))
            : value is MetaStringDictionary sd ? string.Join("|", sd.Keys.Cast<string>().Select(k => k + ";" + sd[k]))
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        // The stored meta values of an item, per catalog language.
        public static IEnumerable<XElement> WriteMeta(int objectId, int metaClassId, IEnumerable<string> languages)
        {
            var metaClass = MetaClass.Load(new MetaDataContext(), metaClassId);
            foreach (var language in languages)
            {
                var values = MetaObject.Load(new MetaDataContext { UseCurrentThreadCulture = false, Language = language }, objectId, metaClassId)?.GetValues();
                foreach (var field in metaClass?.MetaFields ?? new MetaField[0])
                {
                    if (values?[field.Name] != null)
                    {
                        yield return new XElement("Meta", new XAttribute("Language", language), new XAttribute("Name", field.Name), Format(values[field.Name]));
                    }
                }
            }
        }

        public static void ReadMeta(int objectId, int metaClassId, XElement item)
        {
            var metaClass = MetaClass.Load(new MetaDataContext(), metaClassId);
            foreach (var language in item.Elements("Meta").GroupBy(m => (string)m.Attribute("Language")))
            {
                var meta = new MetaObject(metaClass, objectId);
                foreach (var m in language)
                {
                    var field = metaClass.MetaFields.FirstOrDefault(f => f.Name == (string)m.Attribute("Name")) ?? throw new InvalidDataException($"Meta field \"{(string)m.Attribute("Name")}\" is not in meta class {metaClass.Name}.");
                    meta[field.Name] = Parse(field, m.Value);
                }
                meta.AcceptChanges(new MetaDataContext { UseCurrentThreadCulture = false, Language = language.Key });
            }
        }

        private static object Parse(MetaField field, string value)
        {
            MetaDictionaryItem Item(string v) => field.Dictionary.Cast<MetaDictionaryItem>().FirstOrDefault(i => i.Value == v) ?? field.Dictionary[field.Dictionary.Add(v)];
            switch (field.DataType)
            {
                case MetaDataType.DateTime:
                case MetaDataType.Date:
                    return DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                case MetaDataType.Decimal:
                case MetaDataType.Money:
                case MetaDataType.Numeric:
                    return decimal.Parse(value, CultureInfo.InvariantCulture);
                case MetaDataType.Integer:
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case MetaDataType.Boolean:
                    return bool.Parse(value);
                case MetaDataType.DictionarySingleValue:
                case MetaDataType.EnumSingleValue:
                    return Item(value);
                case MetaDataType.DictionaryMultiValue:
                case MetaDataType.EnumMultiValue:
                    return value.Split('|').Select(Item).ToArray();
                case MetaDataType.StringDictionary:
                    var dictionary = new MetaStringDictionary();
                    foreach (var pair in value.Split('|').Select(p => p.Split(';')).Where(p => p.Length == 2))
                    {
                        dictionary.Add(pair[0], pair[1]);
                    }
                    return dictionary;
                default:
                    return value;
            }
        }
    }

    public class ImportJob : IBackgroundTask
    {
        public static readonly string DefaultXmlFileInZip = "Catalog.xml";

        private static readonly string[] Stages = { "Catalog", "Nodes", "Entries", "Relations", "Associations" };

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

        // Reads the whole file before writing anything, so a file that is not a catalog zip loads nothing.
        // Items that exist (by catalog name or code) are updated, the others added.
        public bool Execute(Action<IBackgroundTaskMessage> addMessage, CancellationToken cancellationToken)
        {
            XElement root;
            using (var zip = ZipFile.OpenRead(_sourceZipFile))
            using (var stream = (zip.GetEntry(_xmlFileInZip) ?? throw new InvalidDataException($"The zip holds no {_xmlFileInZip}.")).Open())
            {
                root = XDocument.Load(stream).Root;
            }
            if (root.Name != "Catalog" || string.IsNullOrEmpty((string)root.Attribute("Name")))
            {
                throw new InvalidDataException($"{_xmlFileInZip} is not a catalog: its root is <{root.Name}>.");
            }
            var system = CatalogXml.System;
            var warnings = 0;
            var nodeIds = new Dictionary<string, int>();
            var entryIds = new Dictionary<string, int>();
            void Progress(int stage, int done, int total) => addMessage(new TaskInfoMessage($"{Stages[stage]}: {done} of {total} imported.", Stages[stage], stage, Stages.Length, done, total));
            void Warn(int stage, string message)
            {
                warnings++;
                addMessage(new TaskWarningMessage(message, Stages[stage], stage, Stages.Length, 0, 0, null));
            }
            int? NodeId(string code) => code == null ? 0 : nodeIds.TryGetValue(code, out var id) ? id : system.GetCatalogNodeDto(code, CatalogXml.NodeGroup).CatalogNode.Select(n => (int?)n.CatalogNodeId).FirstOrDefault();
            int? EntryId(string code) => entryIds.TryGetValue(code ?? "", out var id) ? id : system.GetCatalogEntryDto(code, CatalogXml.EntryGroup).CatalogEntry.Select(n => (int?)n.CatalogEntryId).FirstOrDefault();

            var catalogs = system.GetCatalogDto();
            var catalog = catalogs.Catalog.FirstOrDefault(c => c.Name == (string)root.Attribute("Name")) ?? catalogs.Catalog.NewCatalogRow();
            CatalogXml.Read(catalog, root).ApplicationId = _applicationId;
            if (catalog.RowState == DataRowState.Detached)
            {
                catalogs.Catalog.Rows.Add(catalog);
            }
            foreach (var language in root.Elements("Language"))
            {
                var row = CatalogXml.Read(catalogs.CatalogLanguage.NewCatalogLanguageRow(), language);
                row.CatalogId = catalog.CatalogId;
                CatalogXml.Upsert(catalogs.CatalogLanguage, row);
            }
            system.SaveCatalog(catalogs);
            var languages = root.Elements("Language").Select(l => (string)l.Attribute("LanguageCode")).ToList();
            Progress(0, 1, 1);

            var nodes = root.Elements("Node").ToList();
            for (int i = 0; i < nodes.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var e = nodes[i];
                var dto = system.GetCatalogNodeDto((string)e.Attribute("Code"), CatalogXml.NodeGroup);
                var row = dto.CatalogNode.FirstOrDefault() ?? dto.CatalogNode.NewCatalogNodeRow();
                CatalogXml.Read(row, e);
                row.CatalogId = catalog.CatalogId;
                row.ApplicationId = _applicationId;
                var parent = NodeId((string)e.Attribute("ParentCode"));
                if (parent == null)
                {
                    Warn(1, $"Parent node \"{(string)e.Attribute("ParentCode")}\" of node \"{row.Code}\" not found; the node goes to the catalog's root.");
                }
                row.ParentNodeId = parent ?? 0;
                if (row.RowState == DataRowState.Detached)
                {
                    dto.CatalogNode.AddCatalogNodeRow(row);
                }
                foreach (var seo in e.Elements("Seo"))
                {
                    var s = CatalogXml.Read(dto.CatalogItemSeo.NewCatalogItemSeoRow(), seo);
                    s.ApplicationId = _applicationId;
                    s.CatalogNodeId = row.CatalogNodeId;
                    CatalogXml.Upsert(dto.CatalogItemSeo, s);
                }
                foreach (var asset in e.Elements("Asset"))
                {
                    var a = CatalogXml.Read(dto.CatalogItemAsset.NewCatalogItemAssetRow(), asset);
                    a.CatalogNodeId = row.CatalogNodeId;
                    CatalogXml.Upsert(dto.CatalogItemAsset, a);
                }
                system.SaveCatalogNode(dto);
                CatalogXml.ReadMeta(row.CatalogNodeId, row.MetaClassId, e);
                nodeIds[row.Code] = row.CatalogNodeId;
                Progress(1, i + 1, nodes.Count);
            }

            var entries = root.Elements("Entry").ToList();
            for (int i = 0; i < entries.Count; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var e = entries[i];
                var dto = system.GetCatalogEntryDto((string)e.Attribute("Code"), CatalogXml.EntryGroup);
                var row = dto.CatalogEntry.FirstOrDefault() ?? dto.CatalogEntry.NewCatalogEntryRow();
                CatalogXml.Read(row, e);
                row.CatalogId = catalog.CatalogId;
                row.ApplicationId = _applicationId;
                if (row.RowState == DataRowState.Detached)
                {
                    dto.CatalogEntry.AddCatalogEntryRow(row);
                }
                foreach (var seo in e.Elements("Seo"))
                {
                    var s = CatalogXml.Read(dto.CatalogItemSeo.NewCatalogItemSeoRow(), seo);
                    s.ApplicationId = _applicationId;
                    s.CatalogEntryId = row.CatalogEntryId;
                    CatalogXml.Upsert(dto.CatalogItemSeo, s);
                }
                foreach (var asset in e.Elements("Asset"))
                {
                    var a = CatalogXml.Read(dto.CatalogItemAsset.NewCatalogItemAssetRow(), asset);
                    a.CatalogEntryId = row.CatalogEntryId;
                    CatalogXml.Upsert(dto.CatalogItemAsset, a);
                }
                foreach (var variation in e.Elements("Variation"))
                {
                    var v = CatalogXml.Read(dto.Variation.NewVariationRow(), variation);
                    v.CatalogEntryId = row.CatalogEntryId;
                    CatalogXml.Upsert(dto.Variation, v);
                }
                system.SaveCatalogEntry(dto);
                CatalogXml.ReadMeta(row.CatalogEntryId, row.MetaClassId, e);
                entryIds[row.Code] = row.CatalogEntryId;
                Progress(2, i + 1, entries.Count);
            }

            var relations = root.Elements().Where(e => e.Name.LocalName.EndsWith("Relation", StringComparison.Ordinal)).ToList();
            for (int i = 0; i < relations.Count; i++)
            {
                var e = relations[i];
                var dto = new CatalogRelationDto();
                DataRow row;
                if (e.Name == "NodeRelation" && NodeId((string)e.Attribute("ParentCode")) is int parent && NodeId((string)e.Attribute("ChildCode")) is int child)
                {
                    dto = system.GetCatalogRelationDto(catalog.CatalogId, parent, 0, null, new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.CatalogNode));
                    var r = CatalogXml.Read(dto.CatalogNodeRelation.NewCatalogNodeRelationRow(), e);
                    r.CatalogId = catalog.CatalogId;
                    r.ParentNodeId = parent;
                    r.ChildNodeId = child;
                    row = r;
                }
                else if (e.Name == "NodeEntryRelation" && NodeId((string)e.Attribute("NodeCode")) is int node && EntryId((string)e.Attribute("EntryCode")) is int entry)
                {
                    dto = system.GetCatalogRelationDto(0, node, entry, null, new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.NodeEntry));
                    var r = CatalogXml.Read(dto.NodeEntryRelation.NewNodeEntryRelationRow(), e);
                    r.CatalogId = catalog.CatalogId;
                    r.CatalogNodeId = node;
                    r.CatalogEntryId = entry;
                    row = r;
                }
                else if (e.Name == "EntryRelation" && EntryId((string)e.Attribute("ParentCode")) is int parentEntry && EntryId((string)e.Attribute("ChildCode")) is int childEntry)
                {
                    dto = system.GetCatalogRelationDto(0, 0, parentEntry, null, new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.CatalogEntry));
                    var r = CatalogXml.Read(dto.CatalogEntryRelation.NewCatalogEntryRelationRow(), e);
                    r.ParentEntryId = parentEntry;
                    r.ChildEntryId = childEntry;
                    row = r;
                }
                else
                {
                    Warn(3, $"{e.Name} {string.Join(" ", e.Attributes().Where(a => a.Name.LocalName.EndsWith("Code", StringComparison.Ordinal)).Select(a => a.Value))}: an item is not in the catalog; skipped.");
                    continue;
                }
                CatalogXml.Upsert(row.Table, row);
                system.SaveCatalogRelationDto(dto);
                Progress(3, i + 1, relations.Count);
            }

            var associations = root.Elements("Association").ToList();
            for (int i = 0; i < associations.Count; i++)
            {
                var e = associations[i];
                var entry = EntryId((string)e.Attribute("EntryCode"));
                if (entry == null)
                {
                    Warn(4, $"Entry \"{(string)e.Attribute("EntryCode")}\" of association \"{(string)e.Attribute("AssociationName")}\" not found; skipped.");
                    continue;
                }
                var dto = system.GetCatalogAssociationDtoByEntryId(entry.Value);
                var association = dto.CatalogAssociation.FirstOrDefault(a => a.AssociationName == (string)e.Attribute("AssociationName")) ?? dto.CatalogAssociation.NewCatalogAssociationRow();
                CatalogXml.Read(association, e).CatalogEntryId = entry.Value;
                if (association.RowState == DataRowState.Detached)
                {
                    dto.CatalogAssociation.Rows.Add(association);
                }
                foreach (var item in e.Elements("Item"))
                {
                    var target = EntryId((string)item.Attribute("EntryCode"));
                    if (target == null)
                    {
                        Warn(4, $"Entry \"{(string)item.Attribute("EntryCode")}\" in association \"{association.AssociationName}\" not found; skipped.");
                        continue;
                    }
                    var r = CatalogXml.Read(dto.CatalogEntryAssociation.NewCatalogEntryAssociationRow(), item);
                    r.CatalogAssociationId = association.CatalogAssociationId;
                    r.CatalogEntryId = target.Value;
                    CatalogXml.Upsert(dto.CatalogEntryAssociation, r);
                }
                system.SaveCatalogAssociation(dto);
                Progress(4, i + 1, associations.Count);
            }
            addMessage(new TaskInfoMessage($"Catalog \"{catalog.Name}\": {nodes.Count} node(s), {entries.Count} entry(ies), {relations.Count} relation(s), {associations.Count} association(s) read; {warnings} warning(s).", Stages[4], 4, Stages.Length, 1, 1));
            return true;
        }
    }

    public class CatalogImportExport
    {
        // Writes the named catalog as catalog XML (format above); an unknown name throws. baseFilePath is not used: no files besides the XML.
        public void Export(string catalogName, Stream output, string baseFilePath)
        {
            var system = CatalogXml.System;
            var catalog = system.GetCatalogDto().Catalog.FirstOrDefault(c => c.Name == catalogName) ?? throw new ArgumentException($"Catalog \"{catalogName}\" not found.", nameof(catalogName));
            var root = CatalogXml.Write("Catalog", catalog, "ApplicationId");
            var languages = catalog.GetCatalogLanguageRows().Select(l => l.LanguageCode).ToList();
            root.Add(catalog.GetCatalogLanguageRows().Select(l => CatalogXml.Write("Language", l, "CatalogId")));
            var nodes = new List<XElement>();
            var entries = new Dictionary<int, XElement>();
            var more = new List<XElement>();
            string NodeCode(int id) => system.GetCatalogNodeDto(id, CatalogXml.NodeGroup).CatalogNode.FirstOrDefault()?.Code;
            string EntryCode(int id) => system.GetCatalogEntryDto(id, CatalogXml.EntryGroup).CatalogEntry.FirstOrDefault()?.Code;

            // Nodes parents first, then the entries found under the catalog's root and under each node.
            void Walk(int parentId, string parentCode)
            {
                var items = system.FindCatalogItemsTable(new ItemSearchParameters { CatalogId = catalog.CatalogId, ParentNodeId = parentId, ReturnInactive = true, RecordsToRetrieve = int.MaxValue });
                foreach (DataRow item in items.Rows)
                {
                    var code = (string)item["Code"];
                    if ((string)item["Type"] == "Node")
                    {
                        var dto = system.GetCatalogNodeDto(code, CatalogXml.NodeGroup);
                        var node = dto.CatalogNode[0];
                        var e = CatalogXml.Write("Node", node, "CatalogId", "ApplicationId", "ParentNodeId");
                        e.SetAttributeValue("ParentCode", parentCode);
                        e.Add(dto.CatalogItemSeo.Select(s => CatalogXml.Write("Seo", s, "ApplicationId", "CatalogNodeId", "CatalogEntryId")));
                        e.Add(dto.CatalogItemAsset.Select(a => CatalogXml.Write("Asset", a, "CatalogNodeId", "CatalogEntryId")));
                        e.Add(CatalogXml.WriteMeta(node.CatalogNodeId, node.MetaClassId, languages));
                        nodes.Add(e);
                        Walk(node.CatalogNodeId, code);
                    }
                    else
                    {
                        var dto = system.GetCatalogEntryDto(code, CatalogXml.EntryGroup);
                        var entry = dto.CatalogEntry[0];
                        if (entries.ContainsKey(entry.CatalogEntryId))
                        {
                            continue;
                        }
                        var e = CatalogXml.Write("Entry", entry, "CatalogId", "ApplicationId");
                        e.Add(dto.CatalogItemSeo.Select(s => CatalogXml.Write("Seo", s, "ApplicationId", "CatalogNodeId", "CatalogEntryId")));
                        e.Add(dto.CatalogItemAsset.Select(a => CatalogXml.Write("Asset", a, "CatalogNodeId", "CatalogEntryId")));
                        e.Add(dto.Variation.Select(v => CatalogXml.Write("Variation", v, "CatalogEntryId")));
                        e.Add(CatalogXml.WriteMeta(entry.CatalogEntryId, entry.MetaClassId, languages));
                        entries[entry.CatalogEntryId] = e;
                    }
                }
            }
            Walk(0, null);

            var all = new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.CatalogNode | CatalogRelationResponseGroup.ResponseGroup.NodeEntry);
            var relations = system.GetCatalogRelationDto(catalog.CatalogId, 0, 0, null, all);
            more.AddRange(relations.CatalogNodeRelation.Select(r => CatalogXml.Write("NodeRelation", r, "CatalogId", "ParentNodeId", "ChildNodeId")
                .Attr("ParentCode", NodeCode(r.ParentNodeId)).Attr("ChildCode", NodeCode(r.ChildNodeId))));
            more.AddRange(relations.NodeEntryRelation.Select(r => CatalogXml.Write("NodeEntryRelation", r, "CatalogId", "CatalogNodeId", "CatalogEntryId")
                .Attr("NodeCode", NodeCode(r.CatalogNodeId)).Attr("EntryCode", EntryCode(r.CatalogEntryId))));
            foreach (var id in entries.Keys)
            {
                var entryRelations = system.GetCatalogRelationDto(0, 0, id, null, new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.CatalogEntry));
                more.AddRange(entryRelations.CatalogEntryRelation.Select(r => CatalogXml.Write("EntryRelation", r, "ParentEntryId", "ChildEntryId")
                    .Attr("ParentCode", EntryCode(r.ParentEntryId)).Attr("ChildCode", EntryCode(r.ChildEntryId))));
            }
            foreach (var id in entries.Keys)
            {
                var associations = system.GetCatalogAssociationDtoByEntryId(id);
                more.AddRange(associations.CatalogAssociation.Select(a => CatalogXml.Write("Association", a, "CatalogEntryId").Attr("EntryCode", EntryCode(id))
                    .With(associations.CatalogEntryAssociation.Where(l => l.CatalogAssociationId == a.CatalogAssociationId)
                        .Select(l => CatalogXml.Write("Item", l, "CatalogAssociationId", "CatalogEntryId").Attr("EntryCode", EntryCode(l.CatalogEntryId))))));
            }
            root.Add(nodes, entries.Values, more);
            new XDocument(root).Save(output);
        }
    }

    internal static class XElementExtensions
    {
        public static XElement Attr(this XElement e, string name, object value)
        {
            e.SetAttributeValue(name, value);
            return e;
        }

        public static XElement With(this XElement e, IEnumerable<XElement> children)
        {
            e.Add(children);
            return e;
        }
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
            var root = XDocument.Load(TaskArguments["SourceXmlFile"]).Root;
            if (root.Name != "AssetLinks")
            {
                throw new System.IO.InvalidDataException($"The file holds no asset links: its root is <{root.Name}>.");
            }
            var items = root.Elements().Where(e => e.Name == "Entry" || e.Name == "Node").ToList();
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
