// Stand-in for the host platform's catalog object model: plain objects built fresh by the catalog store.
namespace Mediachase.Commerce.Catalog.Objects
{
    using System;
    using Mediachase.Commerce.Inventory;

    public class Entry
    {
        public int CatalogEntryId { get; set; }
        public int CatalogId { get; set; }
        public int MetaClassId { get; set; }
        public Guid ApplicationId { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public string EntryType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsActive { get; set; }
        public InventoryTrackingStatus InventoryStatus { get; set; }
        public Entry ParentEntry { get; set; }
        public ItemAttributes ItemAttributes { get; set; }
        public Seo[] SeoInfo { get; set; }
        public CatalogEntries Entries { get; set; }
        public CatalogNodes Nodes { get; set; }
        public ItemAsset[] Assets { get; set; }
        public Association[] Associations { get; set; }
        public WarehouseInventories WarehouseInventories { get; set; }
    }

    public class CatalogEntries
    {
        public Entry[] Entry { get; set; }
    }

    public class CatalogNode
    {
        public int CatalogNodeId { get; set; }
        public int CatalogId { get; set; }
        public int ParentNodeId { get; set; }
        public string ID { get; set; }
        public string Name { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }
        public bool IsActive { get; set; }
        public Seo[] SeoInfo { get; set; }
        public CatalogNodes Children { get; set; }
        public ItemAsset[] Assets { get; set; }
    }

    public class CatalogNodes
    {
        public CatalogNode[] CatalogNode { get; set; }
    }

    public class Association
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }
        public EntryAssociations EntryAssociations { get; set; }
    }

    public class EntryAssociations
    {
        public EntryAssociation[] Association { get; set; }
    }

    public class EntryAssociation
    {
        public Entry Entry { get; set; }
        public int SortOrder { get; set; }
        public string AssociationType { get; set; }
    }

    public class ItemAsset
    {
        public string AssetKey { get; set; }
        public string AssetType { get; set; }
        public string GroupName { get; set; }
        public int SortOrder { get; set; }
    }

    public class ItemAttributes
    {
        public int TaxCategory { get; set; }
        public decimal MinQuantity { get; set; }
        public decimal MaxQuantity { get; set; }
        public ItemAttribute Weight { get; set; }
    }

    public class ItemAttribute
    {
        public string Value { get; set; }
    }

    public class Seo
    {
        public string Title { get; set; }
        public string Description { get; set; }
        public string Keywords { get; set; }
        public string LanguageCode { get; set; }
        public string Uri { get; set; }
        public string UriSegment { get; set; }
    }

    public class WarehouseInventories
    {
        public IWarehouseInventory[] WarehouseInventory { get; set; }
    }
}

namespace Mediachase.Commerce.Catalog.Managers
{
    using System;
    using Mediachase.Commerce.Catalog.Dto;

    public class CatalogEntryResponseGroup
    {
        [Flags]
        public enum ResponseGroup
        {
            CatalogEntryInfo = 1, Variations = 2, Nodes = 4, Assets = 8, Associations = 16, ItemAssets = 32, CatalogEntryFull = 63
        }

        public CatalogEntryResponseGroup(ResponseGroup responseGroup)
        {
            ResponseGroups = responseGroup;
        }

        public ResponseGroup ResponseGroups { get; }
    }

    public class CatalogNodeResponseGroup
    {
        [Flags]
        public enum ResponseGroup
        {
            CatalogNodeInfo = 1, ChildNodes = 2, Assets = 4, Outlines = 8, NodeInfo = 16, ItemAssets = 32, CatalogNode = 64, CatalogNodeFull = 127
        }

        public CatalogNodeResponseGroup(ResponseGroup responseGroup)
        {
            ResponseGroups = responseGroup;
        }

        public ResponseGroup ResponseGroups { get; }
    }

    public class CatalogRelationResponseGroup
    {
        [Flags]
        public enum ResponseGroup
        {
            CatalogNode = 1, CatalogEntry = 2, NodeEntry = 4
        }

        public CatalogRelationResponseGroup(ResponseGroup responseGroup)
        {
            ResponseGroups = responseGroup;
        }

        public ResponseGroup ResponseGroups { get; }
    }

    public class ItemSearchParameters
    {
        public int CatalogId { get; set; }
        public int ParentNodeId { get; set; }
        public string OrderByClause { get; set; }
        public int RecordsToRetrieve { get; set; }
        public bool ReturnInactive { get; set; }
        public bool ReturnTotalCount { get; set; }
        public int StartingRecord { get; set; }
    }

    public static class CatalogTaxManager
    {
        public static CatalogTaxDto GetTaxCategories() => CatalogSystem.Use(s => CatalogSystem.Copy(new CatalogTaxDto(), s.Tax.TaxCategory, r => true));
    }
}

namespace Mediachase.Commerce.Catalog
{
    using System;
    using EPiServer.Core;
    using Mediachase.MetaDataPlus;

    public static class CatalogContext
    {
        public static MetaDataContext MetaDataContext { get; } = new MetaDataContext();
    }

    public class CatalogConfiguration
    {
        public static CatalogConfiguration Instance { get; } = new CatalogConfiguration();

        public CatalogCacheConfiguration Cache { get; } = new CatalogCacheConfiguration();
    }

    public class CatalogCacheConfiguration
    {
        /// <summary>
        /// This timeout is fixed at one minute; the platform reads the catalog cache timeouts from
        /// the catalog configuration.
        /// </summary>
        public TimeSpan CatalogCollectionTimeout { get; } = TimeSpan.FromMinutes(1);
    }

    public enum CatalogContentType
    {
        CatalogEntry
    }

    public class CatalogKey
    {
        public CatalogKey(Guid applicationId, string catalogEntryCode)
        {
            ApplicationId = applicationId;
            CatalogEntryCode = catalogEntryCode;
        }

        public Guid ApplicationId { get; }

        public string CatalogEntryCode { get; }

        public override bool Equals(object obj) => obj is CatalogKey other && other.ApplicationId == ApplicationId && string.Equals(other.CatalogEntryCode, CatalogEntryCode, StringComparison.Ordinal);

        public override int GetHashCode() => ApplicationId.GetHashCode() ^ (CatalogEntryCode?.GetHashCode() ?? 0);
    }

    public class ReferenceConverter
    {
        // Catalog content links carry the catalog object id; the price stand-in maps it back.
        public ContentReference GetContentLink(int objectId, CatalogContentType contentType, int versionId) => new ContentReference(objectId);
    }
}

namespace Mediachase.Commerce.Core
{
    using System;

    public class AppContext
    {
        public static AppContext Current { get; } = new AppContext();

        /// <summary>
        /// The application id is a fixed value; the platform's AppContext takes it from the running
        /// application's configuration.
        /// </summary>
        public Guid ApplicationId { get; } = new Guid("6f1c2a4e-8b3d-4c5a-9e7f-1a2b3c4d5e6f");
    }
}

namespace Mediachase.Commerce.Markets
{
    // Only the namespace is used (a using directive).
    internal static class MarketsMarker
    {
    }
}

namespace Mediachase.Commerce.Shared
{
    using System.IO;
    using System.IO.Compression;

    public static class ZipHelper
    {
        public static void CreateZip(string sourceDirectory, string zipFilePath)
        {
            File.Delete(zipFilePath);
            ZipFile.CreateFromDirectory(sourceDirectory, zipFilePath);
        }
    }
}

namespace Mediachase.Data.Provider
{
    using System;
    using System.Collections.ObjectModel;
    using System.Data;
    using System.Linq;
    using Mediachase.Commerce.Catalog;

    public enum DataParameterType
    {
        Int, Bit
    }

    public class DataParameter
    {
        /// <summary>
        /// The type argument is dropped, and only the name and value are kept for LoadReader to
        /// look up; the platform's DataParameter keeps the type so that it can bind a database
        /// parameter.
        /// </summary>
        public DataParameter(string name, object value, DataParameterType type)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public object Value { get; }
    }

    public class DataParameters : Collection<DataParameter>
    {
    }

    public class DataCommand
    {
        public string CommandText { get; set; }

        public DataParameters Parameters { get; set; }
    }

    public class DataResult
    {
        public IDataReader DataReader { get; internal set; }
    }

    public static class DataService
    {
        // Runs the one stored procedure the project calls, against the in-memory catalog.
        public static DataResult LoadReader(DataCommand command)
        {
            if (command.CommandText != "ecf_CatalogEntry_Paging")
            {
                throw new NotSupportedException(command.CommandText);
            }
            object P(string name) => command.Parameters.First(p => p.Name == name).Value;
            var table = CatalogSystem.EntryPage(Convert.ToInt32(P("StartPage")), Convert.ToInt32(P("PageSize")), Convert.ToBoolean(P("ReturnInactive")));
            return new DataResult { DataReader = table.CreateDataReader() };
        }
    }

    public sealed class TransactionScope : IDisposable
    {
        // The in-memory store applies each save at once, so there is nothing to commit or roll back.
        public void Complete()
        {
        }

        public void Dispose()
        {
        }
    }
}

namespace Mediachase.Commerce.Catalog.Data
{
    using Mediachase.Data.Provider;

    public static class CatalogDataHelper
    {
        public static DataCommand CreateDataCommand() => new DataCommand();
    }
}
