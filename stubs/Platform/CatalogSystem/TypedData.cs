// Stand-in for the host platform's typed DataSets: small generic bases shared by the catalog DTO tables and rows.
namespace Mediachase.Commerce.Catalog.Dto
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.Linq;
    using System.Runtime.CompilerServices;

    public abstract class TypedDataSet : DataSet
    {
        protected T Add<T>(T table) where T : DataTable
        {
            Tables.Add(table);
            return table;
        }

        // Foreign key with cascading update and delete, so a new parent id reaches its child rows.
        protected void Relate(DataTable parent, DataTable child, string column)
        {
            Relations.Add(parent.TableName + child.TableName, parent.Columns[column], child.Columns[column]);
        }
    }

    public abstract class TypedTable<TRow> : DataTable, IEnumerable<TRow> where TRow : DataRow
    {
        private static readonly Dictionary<char, Type> Types = new Dictionary<char, Type>
        {
            ['i'] = typeof(int), ['s'] = typeof(string), ['g'] = typeof(Guid), ['d'] = typeof(DateTime),
            ['b'] = typeof(bool), ['m'] = typeof(decimal), ['f'] = typeof(double), ['x'] = typeof(byte[])
        };

        private readonly Func<DataRowBuilder, TRow> _create;

        // columns: "Name:t" items, t one of the Types keys; '#' marks the id (temporary negative
        // values until saved), '?' a nullable value column; the others default to 0/false.
        protected TypedTable(string name, string columns, string key, Func<DataRowBuilder, TRow> create) : base(name)
        {
            _create = create;
            foreach (var spec in columns.Split(' '))
            {
                var p = spec.Split(':');
                var c = Columns.Add(p[0], Types[p[1][0]]);
                if (p[1].Contains('#'))
                {
                    c.AutoIncrement = true;
                    c.AutoIncrementSeed = -1;
                    c.AutoIncrementStep = -1;
                }
                else if (!p[1].Contains('?') && "imbf".Contains(p[1][0]))
                {
                    c.DefaultValue = Activator.CreateInstance(c.DataType);
                }
            }
            PrimaryKey = key.Split(',').Select(k => Columns[k]).ToArray();
        }

        public int Count => Rows.Count;

        public TRow this[int index] => (TRow)Rows[index];

        public IEnumerator<TRow> GetEnumerator() => Rows.Cast<TRow>().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        protected TRow New() => (TRow)NewRow();

        protected override Type GetRowType() => typeof(TRow);

        protected override DataRow NewRowFromBuilder(DataRowBuilder builder) => _create(builder);
    }

    public abstract class TypedRow : DataRow
    {
        protected TypedRow(DataRowBuilder builder) : base(builder)
        {
        }

        // A null column reads as the type's default.
        protected T Get<T>([CallerMemberName] string column = null) => this[column] is T value ? value : default(T);

        protected void Set(object value, [CallerMemberName] string column = null) => this[column] = value ?? DBNull.Value;
    }

    // SEO and asset tables have the same shape in the node and the entry DTO.
    public abstract class ItemSeoRow : TypedRow
    {
        protected ItemSeoRow(DataRowBuilder builder) : base(builder)
        {
        }

        public Guid ApplicationId { get => Get<Guid>(); set => Set(value); }
        public string LanguageCode { get => Get<string>(); set => Set(value); }
        public string Uri { get => Get<string>(); set => Set(value); }
        /// <summary>
        /// CatalogNodeId is declared nullable in ItemSeoTable ("i?"), so on an entry's SEO row it
        /// holds DBNull and reads here as 0 through Get. In this stub such a read never throws,
        /// whereas a property of a generated typed DataSet row throws StrongTypingException when
        /// its value-type column is DBNull.
        /// </summary>
        public int CatalogNodeId { get => Get<int>(); set => Set(value); }
        public int CatalogEntryId { get => Get<int>(); set => Set(value); }
        public string UriSegment { get => Get<string>(); set => Set(value); }
        public string Title { get => Get<string>(); set => Set(value); }
        public string Description { get => Get<string>(); set => Set(value); }
        public string Keywords { get => Get<string>(); set => Set(value); }
    }

    public abstract class ItemSeoTable<TRow> : TypedTable<TRow> where TRow : ItemSeoRow
    {
        protected ItemSeoTable(Func<DataRowBuilder, TRow> create)
            : base("CatalogItemSeo", "ApplicationId:g LanguageCode:s Uri:s CatalogNodeId:i? CatalogEntryId:i? UriSegment:s Title:s Description:s Keywords:s", "LanguageCode,Uri,ApplicationId", create)
        {
        }

        public TRow FindByLanguageCodeUriApplicationId(string languageCode, string uri, Guid applicationId) => (TRow)Rows.Find(new object[] { languageCode, uri, applicationId });

        public TRow NewCatalogItemSeoRow() => New();

        public void AddCatalogItemSeoRow(TRow row) => Rows.Add(row);
    }

    public abstract class ItemAssetRow : TypedRow
    {
        protected ItemAssetRow(DataRowBuilder builder) : base(builder)
        {
        }

        public int CatalogNodeId { get => Get<int>(); set => Set(value); }
        public int CatalogEntryId { get => Get<int>(); set => Set(value); }
        public string AssetType { get => Get<string>(); set => Set(value); }
        public string AssetKey { get => Get<string>(); set => Set(value); }
        public string GroupName { get => Get<string>(); set => Set(value); }
        public int SortOrder { get => Get<int>(); set => Set(value); }
    }

    public abstract class ItemAssetTable<TRow> : TypedTable<TRow> where TRow : ItemAssetRow
    {
        protected ItemAssetTable(Func<DataRowBuilder, TRow> create)
            : base("CatalogItemAsset", "CatalogNodeId:i CatalogEntryId:i AssetType:s AssetKey:s GroupName:s SortOrder:i", "CatalogNodeId,CatalogEntryId,AssetType,AssetKey", create)
        {
        }

        public TRow NewCatalogItemAssetRow() => New();

        protected TRow Add(int nodeId, int entryId, string assetType, string assetKey, string groupName, int sortOrder)
        {
            var row = New();
            row.CatalogNodeId = nodeId;
            row.CatalogEntryId = entryId;
            row.AssetType = assetType;
            row.AssetKey = assetKey;
            row.GroupName = groupName;
            row.SortOrder = sortOrder;
            Rows.Add(row);
            return row;
        }
    }
}
