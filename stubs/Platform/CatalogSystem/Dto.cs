// Stand-in for the host platform's catalog DTOs: hand-written typed DataSets over the TypedData bases.
namespace Mediachase.Commerce.Catalog.Dto
{
    using System;
    using System.Data;
    using System.Linq;

    /// <summary>
    /// CatalogDto's tables are built and related in code here; the platform's generated typed
    /// DataSets declare their tables, keys and relations in an XSD schema.
    /// </summary>
    public class CatalogDto : TypedDataSet
    {
        public CatalogDto()
        {
            Catalog = Add(new CatalogDataTable());
            CatalogLanguage = Add(new CatalogLanguageDataTable());
            Relate(Catalog, CatalogLanguage, "CatalogId");
        }

        public CatalogDataTable Catalog { get; }
        public CatalogLanguageDataTable CatalogLanguage { get; }

        public class CatalogDataTable : TypedTable<CatalogRow>
        {
            public CatalogDataTable() : base("Catalog", "CatalogId:i# ApplicationId:g Name:s StartDate:d EndDate:d IsActive:b IsPrimary:b Owner:s SortOrder:i DefaultCurrency:s DefaultLanguage:s WeightBase:s Created:d Modified:d", "CatalogId", b => new CatalogRow(b))
            {
            }

            public CatalogRow NewCatalogRow() => New();
        }

        public class CatalogRow : TypedRow
        {
            internal CatalogRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogId { get => Get<int>(); set => Set(value); }
            public Guid ApplicationId { get => Get<Guid>(); set => Set(value); }
            public string Name { get => Get<string>(); set => Set(value); }
            public DateTime StartDate { get => Get<DateTime>(); set => Set(value); }
            public DateTime EndDate { get => Get<DateTime>(); set => Set(value); }
            public bool IsActive { get => Get<bool>(); set => Set(value); }
            public bool IsPrimary { get => Get<bool>(); set => Set(value); }
            public string Owner { get => Get<string>(); set => Set(value); }
            public int SortOrder { get => Get<int>(); set => Set(value); }
            public string DefaultCurrency { get => Get<string>(); set => Set(value); }
            public string DefaultLanguage { get => Get<string>(); set => Set(value); }
            public string WeightBase { get => Get<string>(); set => Set(value); }
            public DateTime Created { get => Get<DateTime>(); set => Set(value); }
            public DateTime Modified { get => Get<DateTime>(); set => Set(value); }

            public bool IsOwnerNull() => IsNull("Owner");

            public CatalogLanguageRow[] GetCatalogLanguageRows() => GetChildRows(Table.ChildRelations[0]).Cast<CatalogLanguageRow>().ToArray();
        }

        public class CatalogLanguageDataTable : TypedTable<CatalogLanguageRow>
        {
            public CatalogLanguageDataTable() : base("CatalogLanguage", "CatalogId:i LanguageCode:s UriSegment:s", "CatalogId,LanguageCode", b => new CatalogLanguageRow(b))
            {
            }

            public CatalogLanguageRow NewCatalogLanguageRow() => New();
        }

        public class CatalogLanguageRow : TypedRow
        {
            internal CatalogLanguageRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogId { get => Get<int>(); set => Set(value); }
            public string LanguageCode { get => Get<string>(); set => Set(value); }
            public string UriSegment { get => Get<string>(); set => Set(value); }
        }
    }

    public class CatalogNodeDto : TypedDataSet
    {
        public CatalogNodeDto()
        {
            CatalogNode = Add(new CatalogNodeDataTable());
            CatalogItemSeo = Add(new CatalogItemSeoDataTable());
            CatalogItemAsset = Add(new CatalogItemAssetDataTable());
            Relate(CatalogNode, CatalogItemSeo, "CatalogNodeId");
            Relate(CatalogNode, CatalogItemAsset, "CatalogNodeId");
        }

        public CatalogNodeDataTable CatalogNode { get; }
        public CatalogItemSeoDataTable CatalogItemSeo { get; }
        public CatalogItemAssetDataTable CatalogItemAsset { get; }

        public class CatalogNodeDataTable : TypedTable<CatalogNodeRow>
        {
            public CatalogNodeDataTable() : base("CatalogNode", "CatalogNodeId:i# CatalogId:i ApplicationId:g Code:s Name:s ParentNodeId:i StartDate:d EndDate:d IsActive:b MetaClassId:i SortOrder:i", "CatalogNodeId", b => new CatalogNodeRow(b))
            {
            }

            public CatalogNodeRow NewCatalogNodeRow() => New();

            public void AddCatalogNodeRow(CatalogNodeRow row) => Rows.Add(row);
        }

        public class CatalogNodeRow : TypedRow
        {
            internal CatalogNodeRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogNodeId { get => Get<int>(); set => Set(value); }
            public int CatalogId { get => Get<int>(); set => Set(value); }
            public Guid ApplicationId { get => Get<Guid>(); set => Set(value); }
            public string Code { get => Get<string>(); set => Set(value); }
            public string Name { get => Get<string>(); set => Set(value); }
            public int ParentNodeId { get => Get<int>(); set => Set(value); }
            public DateTime StartDate { get => Get<DateTime>(); set => Set(value); }
            public DateTime EndDate { get => Get<DateTime>(); set => Set(value); }
            public bool IsActive { get => Get<bool>(); set => Set(value); }
            public int MetaClassId { get => Get<int>(); set => Set(value); }
            public int SortOrder { get => Get<int>(); set => Set(value); }
        }

        public class CatalogItemSeoDataTable : ItemSeoTable<CatalogItemSeoRow>
        {
            public CatalogItemSeoDataTable() : base(b => new CatalogItemSeoRow(b))
            {
            }
        }

        public class CatalogItemSeoRow : ItemSeoRow
        {
            internal CatalogItemSeoRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        public class CatalogItemAssetDataTable : ItemAssetTable<CatalogItemAssetRow>
        {
            public CatalogItemAssetDataTable() : base(b => new CatalogItemAssetRow(b))
            {
            }

            public CatalogItemAssetRow AddCatalogItemAssetRow(CatalogNodeRow parentCatalogNodeRow, int catalogEntryId, string assetType, string assetKey, string groupName, int sortOrder)
                => Add(parentCatalogNodeRow.CatalogNodeId, catalogEntryId, assetType, assetKey, groupName, sortOrder);
        }

        public class CatalogItemAssetRow : ItemAssetRow
        {
            internal CatalogItemAssetRow(DataRowBuilder builder) : base(builder)
            {
            }
        }
    }

    public class CatalogEntryDto : TypedDataSet
    {
        public CatalogEntryDto()
        {
            CatalogEntry = Add(new CatalogEntryDataTable());
            CatalogItemSeo = Add(new CatalogItemSeoDataTable());
            Variation = Add(new VariationDataTable());
            CatalogItemAsset = Add(new CatalogItemAssetDataTable());
            Relate(CatalogEntry, CatalogItemSeo, "CatalogEntryId");
            Relate(CatalogEntry, Variation, "CatalogEntryId");
            Relate(CatalogEntry, CatalogItemAsset, "CatalogEntryId");
        }

        public CatalogEntryDataTable CatalogEntry { get; }
        public CatalogItemSeoDataTable CatalogItemSeo { get; }
        public VariationDataTable Variation { get; }
        public CatalogItemAssetDataTable CatalogItemAsset { get; }

        public class CatalogEntryDataTable : TypedTable<CatalogEntryRow>
        {
            public CatalogEntryDataTable() : base("CatalogEntry", "CatalogEntryId:i# CatalogId:i ApplicationId:g ClassTypeId:s Code:s Name:s StartDate:d EndDate:d IsActive:b MetaClassId:i SerializedData:x", "CatalogEntryId", b => new CatalogEntryRow(b))
            {
            }

            public CatalogEntryRow NewCatalogEntryRow() => New();

            public void AddCatalogEntryRow(CatalogEntryRow row) => Rows.Add(row);
        }

        public class CatalogEntryRow : TypedRow
        {
            internal CatalogEntryRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogEntryId { get => Get<int>(); set => Set(value); }
            public int CatalogId { get => Get<int>(); set => Set(value); }
            public Guid ApplicationId { get => Get<Guid>(); set => Set(value); }
            public string ClassTypeId { get => Get<string>(); set => Set(value); }
            public string Code { get => Get<string>(); set => Set(value); }
            public string Name { get => Get<string>(); set => Set(value); }
            public DateTime StartDate { get => Get<DateTime>(); set => Set(value); }
            public DateTime EndDate { get => Get<DateTime>(); set => Set(value); }
            public bool IsActive { get => Get<bool>(); set => Set(value); }
            public int MetaClassId { get => Get<int>(); set => Set(value); }
            public byte[] SerializedData { get => Get<byte[]>(); set => Set(value); }

            /// <summary>
            /// This assigns null through the property setter; a generated typed DataSet's
            /// SetXxxNull method stores DBNull.Value in the column instead.
            /// </summary>
            public void SetSerializedDataNull() => SerializedData = null;
        }

        public class CatalogItemSeoDataTable : ItemSeoTable<CatalogItemSeoRow>
        {
            public CatalogItemSeoDataTable() : base(b => new CatalogItemSeoRow(b))
            {
            }
        }

        public class CatalogItemSeoRow : ItemSeoRow
        {
            internal CatalogItemSeoRow(DataRowBuilder builder) : base(builder)
            {
            }
        }

        public class VariationDataTable : TypedTable<VariationRow>
        {
            public VariationDataTable() : base("Variation", "CatalogEntryId:i MerchantId:g? PackageId:i TaxCategoryId:i TrackInventory:b WarehouseId:i MinQuantity:m MaxQuantity:m Weight:f", "CatalogEntryId", b => new VariationRow(b))
            {
            }

            public VariationRow NewVariationRow() => New();

            public void AddVariationRow(VariationRow row) => Rows.Add(row);
        }

        public class VariationRow : TypedRow
        {
            internal VariationRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogEntryId { get => Get<int>(); set => Set(value); }
            public int PackageId { get => Get<int>(); set => Set(value); }
            public int TaxCategoryId { get => Get<int>(); set => Set(value); }
            public bool TrackInventory { get => Get<bool>(); set => Set(value); }
            public int WarehouseId { get => Get<int>(); set => Set(value); }
            public decimal MinQuantity { get => Get<decimal>(); set => Set(value); }
            public decimal MaxQuantity { get => Get<decimal>(); set => Set(value); }
            public double Weight { get => Get<double>(); set => Set(value); }

            /// <summary>
            /// Unlike SetSerializedDataNull above, this writes DBNull.Value straight into the
            /// column, which is what a generated typed DataSet does for every SetXxxNull method.
            /// </summary>
            public void SetMerchantIdNull() => this["MerchantId"] = DBNull.Value;
        }

        public class CatalogItemAssetDataTable : ItemAssetTable<CatalogItemAssetRow>
        {
            public CatalogItemAssetDataTable() : base(b => new CatalogItemAssetRow(b))
            {
            }

            public CatalogItemAssetRow AddCatalogItemAssetRow(int catalogNodeId, CatalogEntryRow parentCatalogEntryRow, string assetType, string assetKey, string groupName, int sortOrder)
                => Add(catalogNodeId, parentCatalogEntryRow.CatalogEntryId, assetType, assetKey, groupName, sortOrder);
        }

        public class CatalogItemAssetRow : ItemAssetRow
        {
            internal CatalogItemAssetRow(DataRowBuilder builder) : base(builder)
            {
            }
        }
    }

    /// <summary>
    /// No relations are set up among these three tables, so they cannot be navigated through
    /// GetChildRows the way CatalogDto and CatalogEntryDto allow.
    /// </summary>
    public class CatalogRelationDto : TypedDataSet
    {
        public CatalogRelationDto()
        {
            CatalogNodeRelation = Add(new CatalogNodeRelationDataTable());
            CatalogEntryRelation = Add(new CatalogEntryRelationDataTable());
            NodeEntryRelation = Add(new NodeEntryRelationDataTable());
        }

        public CatalogNodeRelationDataTable CatalogNodeRelation { get; }
        public CatalogEntryRelationDataTable CatalogEntryRelation { get; }
        public NodeEntryRelationDataTable NodeEntryRelation { get; }

        public class CatalogNodeRelationDataTable : TypedTable<CatalogNodeRelationRow>
        {
            public CatalogNodeRelationDataTable() : base("CatalogNodeRelation", "CatalogId:i ParentNodeId:i ChildNodeId:i SortOrder:i", "ParentNodeId,ChildNodeId,CatalogId", b => new CatalogNodeRelationRow(b))
            {
            }

            public CatalogNodeRelationRow NewCatalogNodeRelationRow() => New();
        }

        public class CatalogNodeRelationRow : TypedRow
        {
            internal CatalogNodeRelationRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogId { get => Get<int>(); set => Set(value); }
            public int ParentNodeId { get => Get<int>(); set => Set(value); }
            public int ChildNodeId { get => Get<int>(); set => Set(value); }
            public int SortOrder { get => Get<int>(); set => Set(value); }
        }

        public class CatalogEntryRelationDataTable : TypedTable<CatalogEntryRelationRow>
        {
            public CatalogEntryRelationDataTable() : base("CatalogEntryRelation", "ParentEntryId:i ChildEntryId:i RelationTypeId:s Quantity:m GroupName:s SortOrder:i", "ParentEntryId,ChildEntryId,RelationTypeId", b => new CatalogEntryRelationRow(b))
            {
            }

            public CatalogEntryRelationRow NewCatalogEntryRelationRow() => New();
        }

        public class CatalogEntryRelationRow : TypedRow
        {
            internal CatalogEntryRelationRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int ParentEntryId { get => Get<int>(); set => Set(value); }
            public int ChildEntryId { get => Get<int>(); set => Set(value); }
            public string RelationTypeId { get => Get<string>(); set => Set(value); }
            public decimal Quantity { get => Get<decimal>(); set => Set(value); }
            public string GroupName { get => Get<string>(); set => Set(value); }
            public int SortOrder { get => Get<int>(); set => Set(value); }
        }

        public class NodeEntryRelationDataTable : TypedTable<NodeEntryRelationRow>
        {
            public NodeEntryRelationDataTable() : base("NodeEntryRelation", "CatalogId:i CatalogNodeId:i CatalogEntryId:i SortOrder:i", "CatalogNodeId,CatalogEntryId", b => new NodeEntryRelationRow(b))
            {
            }

            public NodeEntryRelationRow NewNodeEntryRelationRow() => New();
        }

        public class NodeEntryRelationRow : TypedRow
        {
            internal NodeEntryRelationRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogId { get => Get<int>(); set => Set(value); }
            public int CatalogNodeId { get => Get<int>(); set => Set(value); }
            public int CatalogEntryId { get => Get<int>(); set => Set(value); }
            public int SortOrder { get => Get<int>(); set => Set(value); }
        }
    }

    public class CatalogAssociationDto : TypedDataSet
    {
        public CatalogAssociationDto()
        {
            CatalogAssociation = Add(new CatalogAssociationDataTable());
            CatalogEntryAssociation = Add(new CatalogEntryAssociationDataTable());
            Relate(CatalogAssociation, CatalogEntryAssociation, "CatalogAssociationId");
        }

        public CatalogAssociationDataTable CatalogAssociation { get; }
        public CatalogEntryAssociationDataTable CatalogEntryAssociation { get; }

        public class CatalogAssociationDataTable : TypedTable<CatalogAssociationRow>
        {
            public CatalogAssociationDataTable() : base("CatalogAssociation", "CatalogAssociationId:i# CatalogEntryId:i AssociationName:s AssociationDescription:s SortOrder:i", "CatalogAssociationId", b => new CatalogAssociationRow(b))
            {
            }

            public CatalogAssociationRow NewCatalogAssociationRow() => New();
        }

        public class CatalogAssociationRow : TypedRow
        {
            internal CatalogAssociationRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogAssociationId { get => Get<int>(); set => Set(value); }
            public int CatalogEntryId { get => Get<int>(); set => Set(value); }
            public string AssociationName { get => Get<string>(); set => Set(value); }
            public string AssociationDescription { get => Get<string>(); set => Set(value); }
            public int SortOrder { get => Get<int>(); set => Set(value); }
        }

        public class CatalogEntryAssociationDataTable : TypedTable<CatalogEntryAssociationRow>
        {
            public CatalogEntryAssociationDataTable() : base("CatalogEntryAssociation", "CatalogAssociationId:i CatalogEntryId:i SortOrder:i AssociationTypeId:s", "CatalogAssociationId,CatalogEntryId", b => new CatalogEntryAssociationRow(b))
            {
            }

            public CatalogEntryAssociationRow NewCatalogEntryAssociationRow() => New();

            public void AddCatalogEntryAssociationRow(CatalogEntryAssociationRow row) => Rows.Add(row);
        }

        public class CatalogEntryAssociationRow : TypedRow
        {
            internal CatalogEntryAssociationRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int CatalogAssociationId { get => Get<int>(); set => Set(value); }
            public int CatalogEntryId { get => Get<int>(); set => Set(value); }
            public int SortOrder { get => Get<int>(); set => Set(value); }
            public string AssociationTypeId { get => Get<string>(); set => Set(value); }
        }
    }

    public class CatalogTaxDto : TypedDataSet
    {
        public CatalogTaxDto()
        {
            TaxCategory = Add(new TaxCategoryDataTable());
        }

        public TaxCategoryDataTable TaxCategory { get; }

        public class TaxCategoryDataTable : TypedTable<TaxCategoryRow>
        {
            public TaxCategoryDataTable() : base("TaxCategory", "TaxCategoryId:i# Name:s", "TaxCategoryId", b => new TaxCategoryRow(b))
            {
            }
        }

        public class TaxCategoryRow : TypedRow
        {
            internal TaxCategoryRow(DataRowBuilder builder) : base(builder)
            {
            }

            public int TaxCategoryId { get => Get<int>(); set => Set(value); }
            public string Name { get => Get<string>(); set => Set(value); }
        }
    }
}
