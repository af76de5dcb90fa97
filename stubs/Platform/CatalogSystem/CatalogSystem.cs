// Stand-in for the host platform's catalog system: one shared in-memory store behind ICatalogSystem, seeded from App_Data/SeedData.xml.
namespace Mediachase.Commerce.Catalog
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Xml.Linq;
    using EPiServer.ServiceLocation;
    using Mediachase.Commerce.Catalog.Dto;
    using Mediachase.Commerce.Catalog.Managers;
    using Mediachase.Commerce.Catalog.Objects;
    using Mediachase.Commerce.Inventory;
    using Mediachase.Commerce.Storage;
    using Mediachase.MetaDataPlus;
    using Mediachase.MetaDataPlus.Configurator;
    using EntryRow = Mediachase.Commerce.Catalog.Dto.CatalogEntryDto.CatalogEntryRow;
    using NodeRow = Mediachase.Commerce.Catalog.Dto.CatalogNodeDto.CatalogNodeRow;

    public interface ICatalogSystem
    {
        CatalogDto GetCatalogDto();
        CatalogDto GetCatalogDto(int catalogId);
        void SaveCatalog(CatalogDto dto);
        void DeleteCatalog(int catalogId);
        DataTable FindCatalogItemsTable(ItemSearchParameters parameters);
        CatalogNodes GetCatalogNodes(int catalogId);
        CatalogNode GetCatalogNode(int catalogNodeId);
        CatalogNode GetCatalogNode(int catalogNodeId, CatalogNodeResponseGroup responseGroup);
        CatalogNode GetCatalogNode(string code, CatalogNodeResponseGroup responseGroup);
        CatalogNodeDto GetCatalogNodeDto(int catalogNodeId);
        CatalogNodeDto GetCatalogNodeDto(int catalogNodeId, CatalogNodeResponseGroup responseGroup);
        CatalogNodeDto GetCatalogNodeDto(string code, CatalogNodeResponseGroup responseGroup);
        void SaveCatalogNode(CatalogNodeDto dto);
        void DeleteCatalogNode(int catalogNodeId);
        Entry GetCatalogEntry(int catalogEntryId, CatalogEntryResponseGroup responseGroup);
        Entry GetCatalogEntry(string code, CatalogEntryResponseGroup responseGroup);
        CatalogEntries GetCatalogEntries(int[] catalogEntryIds, CatalogEntryResponseGroup responseGroup);
        CatalogEntries GetCatalogEntries(int[] catalogEntryIds, bool cacheResults, TimeSpan cacheTimeout, CatalogEntryResponseGroup responseGroup);
        CatalogEntryDto GetCatalogEntryDto(int catalogEntryId, CatalogEntryResponseGroup responseGroup);
        CatalogEntryDto GetCatalogEntryDto(string code, CatalogEntryResponseGroup responseGroup);
        void SaveCatalogEntry(CatalogEntryDto dto);
        void DeleteCatalogEntry(int catalogEntryId, bool recursive);
        CatalogRelationDto GetCatalogRelationDto(int catalogId, int catalogNodeId, int catalogEntryId, string groupName, CatalogRelationResponseGroup responseGroup);
        void SaveCatalogRelationDto(CatalogRelationDto dto);
        CatalogAssociationDto GetCatalogAssociationDtoByEntryId(int catalogEntryId);
        void SaveCatalogAssociation(CatalogAssociationDto dto);
    }

    // Every instance works on the same static store under one lock. Getters hand out detached copies;
    // saves apply the DTO's changed rows by RowState. Objects are always filled completely, whatever
    // the response group; nested objects (children, parents, linked entries) are filled one level deep.
    public class CatalogSystem : ICatalogSystem
    {
        private static readonly object Sync = new object();
        private static Store _store;

        internal static T Use<T>(Func<Store, T> action)
        {
            lock (Sync)
            {
                // Nothing is ever written to a database or back to the seed file. Every save and
                // delete lives only in this AppDomain's memory and is lost when it unloads,
                // whereas the platform's catalog system persists to its database.
                return action(_store ?? (_store = new Store(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "SeedData.xml"))));
            }
        }

        internal static void Use(Action<Store> action) => Use(s =>
        {
            action(s);
            return 0;
        });

        public CatalogDto GetCatalogDto() => Use(s => Copy(new CatalogDto(), s.Catalogs.Catalog, r => true));

        public CatalogDto GetCatalogDto(int catalogId) => Use(s => Copy(new CatalogDto(), s.Catalogs.Catalog, r => r.CatalogId == catalogId));

        public void SaveCatalog(CatalogDto dto) => Use(s => Save(dto, s.Catalogs));

        public void DeleteCatalog(int catalogId) => Use(s =>
        {
            RemoveNodes(s, s.Nodes.CatalogNode.Where(n => n.CatalogId == catalogId).Select(n => n.CatalogNodeId).ToList());
            RemoveEntries(s, s.Entries.CatalogEntry.Where(e => e.RowState != DataRowState.Deleted && e.CatalogId == catalogId).Select(e => e.CatalogEntryId).ToList(), false);
            Remove(s.Relations.CatalogNodeRelation, r => r.CatalogId == catalogId);
            Remove(s.Relations.NodeEntryRelation, r => r.CatalogId == catalogId);
            Remove(s.Catalogs.Catalog, r => r.CatalogId == catalogId);
            s.AcceptChanges();
        });

        // Items directly under ParentNodeId (0 = the catalog's root: root nodes and entries in no node), by SortOrder.
        public DataTable FindCatalogItemsTable(ItemSearchParameters parameters) => Use(s =>
        {
            var p = parameters;
            var table = new DataTable("CatalogItems");
            foreach (var column in new[] { "Type", "Name", "Code" })
            {
                table.Columns.Add(column, typeof(string));
            }
            var nodes = s.Nodes.CatalogNode.Where(n => n.CatalogId == p.CatalogId && n.ParentNodeId == p.ParentNodeId && (p.ReturnInactive || n.IsActive))
                .Select(n => new { Type = "Node", n.Name, n.Code, n.SortOrder });
            var entries = s.Entries.CatalogEntry.Where(e => e.CatalogId == p.CatalogId && (p.ReturnInactive || e.IsActive))
                .Select(e => new { e, links = s.Relations.NodeEntryRelation.Where(l => l.CatalogEntryId == e.CatalogEntryId).ToList() })
                .Where(x => p.ParentNodeId == 0 ? x.links.Count == 0 : x.links.Any(l => l.CatalogNodeId == p.ParentNodeId))
                .Select(x => new { Type = x.e.ClassTypeId, x.e.Name, x.e.Code, SortOrder = x.links.Where(l => l.CatalogNodeId == p.ParentNodeId).Select(l => l.SortOrder).FirstOrDefault() });
            foreach (var item in nodes.Concat(entries).OrderBy(i => i.SortOrder).Skip(p.StartingRecord).Take(p.RecordsToRetrieve))
            {
                table.Rows.Add(item.Type ?? string.Empty, item.Name ?? string.Empty, item.Code ?? string.Empty);
            }
            return table;
        });

        // The catalog's root nodes, each with its direct children.
        public CatalogNodes GetCatalogNodes(int catalogId) => Use(s => new CatalogNodes
        {
            CatalogNode = s.Nodes.CatalogNode.Where(n => n.CatalogId == catalogId && n.ParentNodeId == 0).OrderBy(n => n.SortOrder).Select(n => MakeNode(s, n, true)).ToArray()
        });

        public CatalogNode GetCatalogNode(int catalogNodeId) => Use(s => MakeNode(s, Find(s.Nodes.CatalogNode, catalogNodeId), true));

        public CatalogNode GetCatalogNode(int catalogNodeId, CatalogNodeResponseGroup responseGroup) => GetCatalogNode(catalogNodeId);

        public CatalogNode GetCatalogNode(string code, CatalogNodeResponseGroup responseGroup) => Use(s => MakeNode(s, s.Nodes.CatalogNode.FirstOrDefault(n => code != null && n.Code == code), true));

        public CatalogNodeDto GetCatalogNodeDto(int catalogNodeId) => Use(s => Copy(new CatalogNodeDto(), s.Nodes.CatalogNode, r => r.CatalogNodeId == catalogNodeId));

        public CatalogNodeDto GetCatalogNodeDto(int catalogNodeId, CatalogNodeResponseGroup responseGroup) => GetCatalogNodeDto(catalogNodeId);

        public CatalogNodeDto GetCatalogNodeDto(string code, CatalogNodeResponseGroup responseGroup) => Use(s => Copy(new CatalogNodeDto(), s.Nodes.CatalogNode, r => code != null && r.Code == code));

        public void SaveCatalogNode(CatalogNodeDto dto) => Use(s => Save(dto, s.Nodes));

        // Removes the node, its sub-nodes and everything that refers to them.
        public void DeleteCatalogNode(int catalogNodeId) => Use(s =>
        {
            RemoveNodes(s, new[] { catalogNodeId });
            s.AcceptChanges();
        });

        public Entry GetCatalogEntry(int catalogEntryId, CatalogEntryResponseGroup responseGroup) => WithInventory(Use(s => MakeEntry(s, Find(s.Entries.CatalogEntry, catalogEntryId), true)));

        public Entry GetCatalogEntry(string code, CatalogEntryResponseGroup responseGroup) => WithInventory(Use(s => MakeEntry(s, FindEntry(s, code), true)));

        // One entry per distinct known id, in the order asked.
        public CatalogEntries GetCatalogEntries(int[] catalogEntryIds, CatalogEntryResponseGroup responseGroup)
        {
            var entries = Use(s => (catalogEntryIds ?? new int[0]).Distinct().Select(id => MakeEntry(s, Find(s.Entries.CatalogEntry, id), true)).Where(e => e != null).ToArray());
            return new CatalogEntries { Entry = entries.Select(WithInventory).ToArray() };
        }

        /// <summary>
        /// cacheResults and cacheTimeout are ignored, and nothing is cached in this stub. The
        /// platform's catalog system can keep the result in its cache for the given timeout.
        /// </summary>
        public CatalogEntries GetCatalogEntries(int[] catalogEntryIds, bool cacheResults, TimeSpan cacheTimeout, CatalogEntryResponseGroup responseGroup) => GetCatalogEntries(catalogEntryIds, responseGroup);

        public CatalogEntryDto GetCatalogEntryDto(int catalogEntryId, CatalogEntryResponseGroup responseGroup) => Use(s => Copy(new CatalogEntryDto(), s.Entries.CatalogEntry, r => r.CatalogEntryId == catalogEntryId));

        public CatalogEntryDto GetCatalogEntryDto(string code, CatalogEntryResponseGroup responseGroup) => Use(s => Copy(new CatalogEntryDto(), s.Entries.CatalogEntry, r => code != null && r.Code == code));

        public void SaveCatalogEntry(CatalogEntryDto dto) => Use(s => Save(dto, s.Entries));

        public void DeleteCatalogEntry(int catalogEntryId, bool recursive) => Use(s =>
        {
            RemoveEntries(s, new[] { catalogEntryId }, recursive);
            s.AcceptChanges();
        });

        // 0 or an empty group name means no filter; only the tables of the requested group are filled.
        public CatalogRelationDto GetCatalogRelationDto(int catalogId, int catalogNodeId, int catalogEntryId, string groupName, CatalogRelationResponseGroup responseGroup) => Use(s =>
        {
            var dto = new CatalogRelationDto();
            var group = responseGroup?.ResponseGroups ?? (CatalogRelationResponseGroup.ResponseGroup)7;
            if (group.HasFlag(CatalogRelationResponseGroup.ResponseGroup.CatalogNode))
            {
                Import(dto.CatalogNodeRelation, s.Relations.CatalogNodeRelation.Where(r => (catalogId == 0 || r.CatalogId == catalogId) && (catalogNodeId == 0 || r.ParentNodeId == catalogNodeId)));
            }
            if (group.HasFlag(CatalogRelationResponseGroup.ResponseGroup.CatalogEntry))
            {
                Import(dto.CatalogEntryRelation, s.Relations.CatalogEntryRelation.Where(r => (catalogEntryId == 0 || r.ParentEntryId == catalogEntryId) && (string.IsNullOrEmpty(groupName) || r.GroupName == groupName)));
            }
            if (group.HasFlag(CatalogRelationResponseGroup.ResponseGroup.NodeEntry))
            {
                Import(dto.NodeEntryRelation, s.Relations.NodeEntryRelation.Where(r => (catalogId == 0 || r.CatalogId == catalogId) && (catalogNodeId == 0 || r.CatalogNodeId == catalogNodeId) && (catalogEntryId == 0 || r.CatalogEntryId == catalogEntryId)));
            }
            dto.AcceptChanges();
            return dto;
        });

        public void SaveCatalogRelationDto(CatalogRelationDto dto) => Use(s => Save(dto, s.Relations));

        public CatalogAssociationDto GetCatalogAssociationDtoByEntryId(int catalogEntryId) => Use(s => Copy(new CatalogAssociationDto(), s.Associations.CatalogAssociation, r => r.CatalogEntryId == catalogEntryId));

        public void SaveCatalogAssociation(CatalogAssociationDto dto) => Use(s => Save(dto, s.Associations));

        // Rows of the stored procedure ecf_CatalogEntry_Paging: one page (1-based) of entry ids with the total count.
        internal static DataTable EntryPage(int page, int pageSize, bool returnInactive) => Use(s =>
        {
            var all = s.Entries.CatalogEntry.Where(e => returnInactive || e.IsActive).Select(e => e.CatalogEntryId).OrderBy(id => id).ToList();
            var table = new DataTable("Paging");
            table.Columns.Add("CatalogEntryId", typeof(int));
            table.Columns.Add("intTotalHits", typeof(int));
            foreach (var id in all.Skip((page - 1) * pageSize).Take(pageSize))
            {
                table.Rows.Add(id, all.Count);
            }
            return table;
        });

        // A detached copy of the matching owner rows and all their child rows, every row Unchanged.
        internal static T Copy<T, TRow>(T dto, TypedTable<TRow> master, Func<TRow, bool> match) where T : DataSet where TRow : DataRow
        {
            var owners = master.Where(match).ToList();
            Import(dto.Tables[master.TableName], owners);
            foreach (DataRelation relation in master.ChildRelations)
            {
                Import(dto.Tables[relation.ChildTable.TableName], owners.SelectMany(r => r.GetChildRows(relation)));
            }
            dto.AcceptChanges();
            return dto;
        }

        private static void Import(DataTable target, IEnumerable<DataRow> rows)
        {
            foreach (var row in rows)
            {
                target.ImportRow(row);
            }
        }

        // Applies Added/Modified rows parents first, then Deleted rows children first; new rows get their
        // stored id written back, which the DTO's relations cascade to its child rows. All or nothing.
        private static void Save(DataSet dto, DataSet master)
        {
            var tables = dto.Tables.Cast<DataTable>().ToList();
            try
            {
                tables.ForEach(t => Apply(t, master.Tables[t.TableName], DataRowState.Added | DataRowState.Modified));
                tables.AsEnumerable().Reverse().ToList().ForEach(t => Apply(t, master.Tables[t.TableName], DataRowState.Deleted));
                master.AcceptChanges();
            }
            catch
            {
                master.RejectChanges();
                throw;
            }
            dto.AcceptChanges();
        }

        private static void Apply(DataTable table, DataTable master, DataRowState states)
        {
            var id = table.Columns.Cast<DataColumn>().FirstOrDefault(c => c.AutoIncrement);
            foreach (var row in table.Rows.Cast<DataRow>().Where(r => (r.RowState & states) != 0).ToList())
            {
                var added = row.RowState == DataRowState.Added;
                var target = added ? master.NewRow() : master.Rows.Find(master.PrimaryKey.Select(c => row[c.ColumnName, DataRowVersion.Original]).ToArray());
                if (target == null || target.RowState == DataRowState.Deleted)
                {
                    continue;
                }
                if (row.RowState == DataRowState.Deleted)
                {
                    target.Delete();
                    continue;
                }
                foreach (DataColumn column in table.Columns)
                {
                    if (!added || column != id)
                    {
                        target[column.Ordinal] = row[column];
                    }
                }
                if (added)
                {
                    master.Rows.Add(target);
                    if (id != null)
                    {
                        row[id] = target[id.Ordinal];
                    }
                }
            }
        }

        private static TRow Find<TRow>(TypedTable<TRow> table, int id) where TRow : DataRow
        {
            var row = (TRow)table.Rows.Find(id);
            return row == null || row.RowState == DataRowState.Deleted ? null : row;
        }

        private static EntryRow FindEntry(Store s, string code) => code == null ? null : s.Entries.CatalogEntry.FirstOrDefault(e => e.Code == code);

        private static void Remove<TRow>(TypedTable<TRow> table, Func<TRow, bool> match) where TRow : DataRow
        {
            foreach (var row in table.Where(r => r.RowState != DataRowState.Deleted && match(r)).ToList())
            {
                row.Delete();
            }
        }

        private static void RemoveEntries(Store s, IEnumerable<int> ids, bool recursive)
        {
            foreach (var id in ids)
            {
                var row = Find(s.Entries.CatalogEntry, id);
                if (row == null)
                {
                    continue;
                }
                if (recursive)
                {
                    RemoveEntries(s, s.Relations.CatalogEntryRelation.Where(r => r.RowState != DataRowState.Deleted && r.ParentEntryId == id).Select(r => r.ChildEntryId).ToList(), true);
                }
                s.MetaValues.Remove(Tuple.Create(row.MetaClassId, id));
                row.Delete();
                Remove(s.Relations.CatalogEntryRelation, r => r.ParentEntryId == id || r.ChildEntryId == id);
                Remove(s.Relations.NodeEntryRelation, r => r.CatalogEntryId == id);
                Remove(s.Associations.CatalogAssociation, r => r.CatalogEntryId == id);
                Remove(s.Associations.CatalogEntryAssociation, r => r.CatalogEntryId == id);
            }
        }

        private static void RemoveNodes(Store s, IEnumerable<int> ids)
        {
            foreach (var id in ids)
            {
                var row = Find(s.Nodes.CatalogNode, id);
                if (row == null)
                {
                    continue;
                }
                RemoveNodes(s, s.Nodes.CatalogNode.Where(n => n.RowState != DataRowState.Deleted && n.ParentNodeId == id).Select(n => n.CatalogNodeId).ToList());
                s.MetaValues.Remove(Tuple.Create(row.MetaClassId, id));
                row.Delete();
                Remove(s.Relations.CatalogNodeRelation, r => r.ParentNodeId == id || r.ChildNodeId == id);
                Remove(s.Relations.NodeEntryRelation, r => r.CatalogNodeId == id);
            }
        }

        private static Seo[] MakeSeo(IEnumerable<ItemSeoRow> rows) => rows.Select(r => new Seo
        {
            Title = r.Title, Description = r.Description, Keywords = r.Keywords, LanguageCode = r.LanguageCode, Uri = r.Uri, UriSegment = r.UriSegment
        }).ToArray();

        private static ItemAsset[] MakeAssets(IEnumerable<ItemAssetRow> rows) => rows.OrderBy(r => r.SortOrder).Select(r => new ItemAsset
        {
            AssetKey = r.AssetKey, AssetType = r.AssetType, GroupName = r.GroupName, SortOrder = r.SortOrder
        }).ToArray();

        private static CatalogNode MakeNode(Store s, NodeRow r, bool deep) => r == null ? null : new CatalogNode
        {
            CatalogNodeId = r.CatalogNodeId,
            CatalogId = r.CatalogId,
            ParentNodeId = r.ParentNodeId,
            ID = r.Code,
            Name = r.Name,
            StartDate = r.StartDate,
            EndDate = r.EndDate,
            IsActive = r.IsActive,
            SeoInfo = MakeSeo(s.Nodes.CatalogItemSeo.Where(x => x.CatalogNodeId == r.CatalogNodeId)),
            Assets = MakeAssets(s.Nodes.CatalogItemAsset.Where(x => x.CatalogNodeId == r.CatalogNodeId)),
            Children = new CatalogNodes
            {
                CatalogNode = deep ? s.Nodes.CatalogNode.Where(x => x.ParentNodeId == r.CatalogNodeId).OrderBy(x => x.SortOrder).Select(x => MakeNode(s, x, false)).ToArray() : new CatalogNode[0]
            }
        };

        // deep adds the parent entry (first by relation sort order), the child entries and the associations.
        private static Entry MakeEntry(Store s, EntryRow r, bool deep)
        {
            if (r == null)
            {
                return null;
            }
            var id = r.CatalogEntryId;
            var variation = Find(s.Entries.Variation, id);
            var entry = new Entry
            {
                CatalogEntryId = id,
                CatalogId = r.CatalogId,
                MetaClassId = r.MetaClassId,
                ApplicationId = r.ApplicationId,
                ID = r.Code,
                Name = r.Name,
                EntryType = r.ClassTypeId,
                StartDate = r.StartDate,
                EndDate = r.EndDate,
                IsActive = r.IsActive,
                InventoryStatus = variation != null && variation.TrackInventory ? InventoryTrackingStatus.Enabled : InventoryTrackingStatus.Disabled,
                ItemAttributes = new ItemAttributes
                {
                    TaxCategory = variation?.TaxCategoryId ?? 0,
                    MinQuantity = variation?.MinQuantity ?? 0,
                    MaxQuantity = variation?.MaxQuantity ?? 0,
                    Weight = new ItemAttribute { Value = variation?.Weight.ToString(CultureInfo.InvariantCulture) ?? string.Empty }
                },
                SeoInfo = MakeSeo(s.Entries.CatalogItemSeo.Where(x => x.CatalogEntryId == id)),
                Assets = MakeAssets(s.Entries.CatalogItemAsset.Where(x => x.CatalogEntryId == id)),
                Nodes = new CatalogNodes
                {
                    CatalogNode = s.Relations.NodeEntryRelation.Where(x => x.CatalogEntryId == id).OrderBy(x => x.SortOrder).Select(x => MakeNode(s, Find(s.Nodes.CatalogNode, x.CatalogNodeId), false)).Where(n => n != null).ToArray()
                },
                Entries = new CatalogEntries { Entry = new Entry[0] },
                Associations = new Association[0],
                WarehouseInventories = new WarehouseInventories { WarehouseInventory = new IWarehouseInventory[0] }
            };
            if (deep)
            {
                var relations = s.Relations.CatalogEntryRelation.OrderBy(x => x.SortOrder).ToList();
                entry.ParentEntry = MakeEntry(s, Find(s.Entries.CatalogEntry, relations.Where(x => x.ChildEntryId == id).Select(x => x.ParentEntryId).FirstOrDefault()), false);
                entry.Entries.Entry = relations.Where(x => x.ParentEntryId == id).Select(x => x.ChildEntryId).Distinct().Select(x => MakeEntry(s, Find(s.Entries.CatalogEntry, x), false)).Where(e => e != null).ToArray();
                entry.Associations = s.Associations.CatalogAssociation.Where(a => a.CatalogEntryId == id).OrderBy(a => a.SortOrder).Select(a => new Association
                {
                    Name = a.AssociationName,
                    Description = a.AssociationDescription,
                    SortOrder = a.SortOrder,
                    EntryAssociations = new EntryAssociations
                    {
                        Association = s.Associations.CatalogEntryAssociation.Where(l => l.CatalogAssociationId == a.CatalogAssociationId).OrderBy(l => l.SortOrder)
                            .Select(l => new EntryAssociation { Entry = MakeEntry(s, Find(s.Entries.CatalogEntry, l.CatalogEntryId), false), SortOrder = l.SortOrder, AssociationType = l.AssociationTypeId })
                            .Where(l => l.Entry != null).ToArray()
                    }
                }).ToArray();
            }
            return entry;
        }

        // Stock per warehouse from the inventory service; filled outside the store's lock.
        private static Entry WithInventory(Entry entry)
        {
            var locator = ServiceLocator.Current;
            if (entry != null && locator != null)
            {
                var key = new CatalogKey(entry.ApplicationId, entry.ID);
                var inventory = locator.GetInstance<IWarehouseInventoryService>();
                entry.WarehouseInventories.WarehouseInventory = locator.GetInstance<IWarehouseRepository>().List().Select(w => inventory.Get(key, w)).Where(i => i != null).ToArray();
            }
            return entry;
        }
    }

    // The stored data: one master DTO per kind (ids from 1 up), the meta classes and the meta values.
    internal class Store
    {
        public readonly CatalogDto Catalogs = new CatalogDto();
        public readonly CatalogNodeDto Nodes = new CatalogNodeDto();
        public readonly CatalogEntryDto Entries = new CatalogEntryDto();
        public readonly CatalogRelationDto Relations = new CatalogRelationDto();
        public readonly CatalogAssociationDto Associations = new CatalogAssociationDto();
        public readonly CatalogTaxDto Tax = new CatalogTaxDto();
        public readonly List<MetaClass> MetaClasses = new List<MetaClass>();
        public readonly Dictionary<Tuple<int, int>, MetaRecord> MetaValues = new Dictionary<Tuple<int, int>, MetaRecord>();

        public Store(string seedFile)
        {
            foreach (var column in All.SelectMany(d => d.Tables.Cast<DataTable>()).SelectMany(t => t.Columns.Cast<DataColumn>()).Where(c => c.AutoIncrement))
            {
                column.AutoIncrementStep = 1;
                column.AutoIncrementSeed = 1;
            }
            if (File.Exists(seedFile))
            {
                LoadSeed(XDocument.Load(seedFile).Root);
            }
        }

        private IEnumerable<DataSet> All => new DataSet[] { Catalogs, Nodes, Entries, Relations, Associations, Tax };

        public void AcceptChanges()
        {
            foreach (var dataSet in All)
            {
                dataSet.AcceptChanges();
            }
        }

        // <Seed><MetaClass Id Name><Field Name Type [MultiLanguage] [IsUser]><Item>value</Item>...</Field>...</MetaClass>
        // <TaxCategory Id Name/></Seed>
        private void LoadSeed(XElement root)
        {
            foreach (var metaClass in root.Elements("MetaClass"))
            {
                MetaClasses.Add(new MetaClass((int)metaClass.Attribute("Id"), (string)metaClass.Attribute("Name"), metaClass.Elements("Field").Select(f =>
                {
                    var field = new MetaField((string)f.Attribute("Name"), (MetaDataType)Enum.Parse(typeof(MetaDataType), (string)f.Attribute("Type")), (bool?)f.Attribute("IsUser") ?? true, (bool?)f.Attribute("MultiLanguage") ?? false);
                    foreach (var item in f.Elements("Item"))
                    {
                        field.Dictionary.Add(item.Value);
                    }
                    return field;
                }).ToList()));
            }
            foreach (var tax in root.Elements("TaxCategory"))
            {
                Tax.TaxCategory.Rows.Add((int)tax.Attribute("Id"), (string)tax.Attribute("Name"));
            }
            Tax.AcceptChanges();
        }
    }
}
