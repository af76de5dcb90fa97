// Stand-in for the host platform's warehouses and warehouse inventory: in-memory repository and service.
namespace Mediachase.Commerce.Inventory
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Mediachase.Commerce.Catalog;

    public enum InventoryTrackingStatus
    {
        Disabled,
        Enabled,
        Ignored
    }

    public interface IWarehouseContactInformation
    {
        string FirstName { get; }
        string LastName { get; }
        string Organization { get; }
        string Line1 { get; }
        string Line2 { get; }
        string City { get; }
        string State { get; }
        string CountryCode { get; }
        string CountryName { get; }
        string PostalCode { get; }
        string RegionCode { get; }
        string RegionName { get; }
        string DaytimePhoneNumber { get; }
        string EveningPhoneNumber { get; }
        string FaxNumber { get; }
        string Email { get; }
    }

    public interface IWarehouse
    {
        int? WarehouseId { get; }
        Guid ApplicationId { get; }
        string Code { get; }
        string Name { get; }
        bool IsActive { get; }
        bool IsPrimary { get; }
        bool IsFulfillmentCenter { get; }
        bool IsPickupLocation { get; }
        bool IsDeliveryLocation { get; }
        int FulfillmentPriorityOrder { get; }
        int SortOrder { get; }
        DateTime Created { get; }
        DateTime Modified { get; }
        IWarehouseContactInformation ContactInformation { get; }
    }

    public interface IWarehouseInventory
    {
        CatalogKey CatalogKey { get; }
        string WarehouseCode { get; }
        bool AllowBackorder { get; }
        bool AllowPreorder { get; }
        DateTime? BackorderAvailabilityDate { get; }
        decimal BackorderQuantity { get; }
        decimal InStockQuantity { get; }
        InventoryTrackingStatus InventoryStatus { get; }
        DateTime? PreorderAvailabilityDate { get; }
        decimal PreorderQuantity { get; }
        decimal ReorderMinQuantity { get; }
        decimal ReservedQuantity { get; }
    }

    public interface IWarehouseRepository
    {
        IEnumerable<IWarehouse> List();
        IWarehouse Get(string code);
        void Save(IWarehouse warehouse);
        void Delete(int warehouseId);
    }

    public interface IWarehouseInventoryService
    {
        IWarehouseInventory Get(CatalogKey catalogKey, IWarehouse warehouse);
        void Save(IEnumerable<IWarehouseInventory> inventories);
        void Delete(IEnumerable<CatalogKey> catalogKeys, IEnumerable<IWarehouse> warehouses);
    }

    public class WarehouseContactInformation : IWarehouseContactInformation
    {
        public WarehouseContactInformation()
        {
        }

        public WarehouseContactInformation(IWarehouseContactInformation s)
        {
            FirstName = s.FirstName; LastName = s.LastName; Organization = s.Organization; Line1 = s.Line1; Line2 = s.Line2;
            City = s.City; State = s.State; CountryCode = s.CountryCode; CountryName = s.CountryName; PostalCode = s.PostalCode;
            RegionCode = s.RegionCode; RegionName = s.RegionName; DaytimePhoneNumber = s.DaytimePhoneNumber;
            EveningPhoneNumber = s.EveningPhoneNumber; FaxNumber = s.FaxNumber; Email = s.Email;
        }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Organization { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string CountryCode { get; set; }
        public string CountryName { get; set; }
        public string PostalCode { get; set; }
        public string RegionCode { get; set; }
        public string RegionName { get; set; }
        public string DaytimePhoneNumber { get; set; }
        public string EveningPhoneNumber { get; set; }
        public string FaxNumber { get; set; }
        public string Email { get; set; }
    }

    public class Warehouse : IWarehouse
    {
        public Warehouse()
        {
            ContactInformation = new WarehouseContactInformation();
        }

        public Warehouse(IWarehouse s)
        {
            WarehouseId = s.WarehouseId; ApplicationId = s.ApplicationId; Code = s.Code; Name = s.Name; IsActive = s.IsActive;
            IsPrimary = s.IsPrimary; IsFulfillmentCenter = s.IsFulfillmentCenter; IsPickupLocation = s.IsPickupLocation;
            IsDeliveryLocation = s.IsDeliveryLocation; FulfillmentPriorityOrder = s.FulfillmentPriorityOrder; SortOrder = s.SortOrder;
            Created = s.Created; Modified = s.Modified;
            ContactInformation = new WarehouseContactInformation(s.ContactInformation ?? new WarehouseContactInformation());
        }

        public int? WarehouseId { get; set; }
        public Guid ApplicationId { get; set; }
        public string Code { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
        public bool IsPrimary { get; set; }
        public bool IsFulfillmentCenter { get; set; }
        public bool IsPickupLocation { get; set; }
        public bool IsDeliveryLocation { get; set; }
        public int FulfillmentPriorityOrder { get; set; }
        public int SortOrder { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public IWarehouseContactInformation ContactInformation { get; set; }
    }

    public class WarehouseInventory : IWarehouseInventory
    {
        public WarehouseInventory()
        {
        }

        public WarehouseInventory(IWarehouseInventory s)
        {
            CatalogKey = s.CatalogKey; WarehouseCode = s.WarehouseCode; AllowBackorder = s.AllowBackorder; AllowPreorder = s.AllowPreorder;
            BackorderAvailabilityDate = s.BackorderAvailabilityDate; BackorderQuantity = s.BackorderQuantity;
            InStockQuantity = s.InStockQuantity; InventoryStatus = s.InventoryStatus; PreorderAvailabilityDate = s.PreorderAvailabilityDate;
            PreorderQuantity = s.PreorderQuantity; ReorderMinQuantity = s.ReorderMinQuantity; ReservedQuantity = s.ReservedQuantity;
        }

        public CatalogKey CatalogKey { get; set; }
        public string WarehouseCode { get; set; }
        public bool AllowBackorder { get; set; }
        public bool AllowPreorder { get; set; }
        public DateTime? BackorderAvailabilityDate { get; set; }
        public decimal BackorderQuantity { get; set; }
        public decimal InStockQuantity { get; set; }
        public InventoryTrackingStatus InventoryStatus { get; set; }
        public DateTime? PreorderAvailabilityDate { get; set; }
        public decimal PreorderQuantity { get; set; }
        public decimal ReorderMinQuantity { get; set; }
        public decimal ReservedQuantity { get; set; }
    }

    // One store per application domain; warehouses are stored as copies, so callers never share an instance with the store.
    public class InMemoryWarehouseRepository : IWarehouseRepository
    {
        /// <summary>
        /// Warehouses and their ids live only in this static list, so they are lost when the
        /// process ends and ids restart at 1, whereas the platform's warehouse repository persists
        /// them in the commerce database.
        /// </summary>
        private static readonly List<Warehouse> _warehouses = new List<Warehouse>();
        private static int _lastId;

        public IEnumerable<IWarehouse> List()
        {
            lock (_warehouses)
            {
                return _warehouses.Select(w => (IWarehouse)new Warehouse(w)).ToList();
            }
        }

        public IWarehouse Get(string code) => List().FirstOrDefault(w => string.Equals(w.Code, code, StringComparison.Ordinal));

        public void Save(IWarehouse warehouse)
        {
            var copy = new Warehouse(warehouse);
            lock (_warehouses)
            {
                int index = _warehouses.FindIndex(w => copy.WarehouseId.HasValue ? w.WarehouseId == copy.WarehouseId : string.Equals(w.Code, copy.Code, StringComparison.Ordinal));
                if (index >= 0)
                {
                    copy.WarehouseId = _warehouses[index].WarehouseId;
                    _warehouses[index] = copy;
                }
                else
                {
                    copy.WarehouseId = ++_lastId;
                    _warehouses.Add(copy);
                }
                if (warehouse is Warehouse w)
                {
                    w.WarehouseId = copy.WarehouseId;
                }
            }
        }

        public void Delete(int warehouseId)
        {
            lock (_warehouses)
            {
                _warehouses.RemoveAll(w => w.WarehouseId == warehouseId);
            }
        }
    }

    // One store per application domain, keyed by (entry code, warehouse code). The host runs one application, so the
    // application id in a key is not compared: callers build keys with the entry's or the warehouse's application id.
    public class InMemoryWarehouseInventoryService : IWarehouseInventoryService
    {
        /// <summary>
        /// Inventory records live only in this static list and are lost when the process ends,
        /// whereas the platform's inventory service persists them in the commerce database.
        /// </summary>
        private static readonly List<WarehouseInventory> _items = new List<WarehouseInventory>();

        private static bool SameEntry(CatalogKey a, CatalogKey b) => string.Equals(a?.CatalogEntryCode, b?.CatalogEntryCode, StringComparison.Ordinal);

        public IWarehouseInventory Get(CatalogKey catalogKey, IWarehouse warehouse)
        {
            lock (_items)
            {
                var found = _items.FirstOrDefault(i => SameEntry(i.CatalogKey, catalogKey) && i.WarehouseCode == warehouse.Code);
                return found == null ? null : new WarehouseInventory(found);
            }
        }

        public void Save(IEnumerable<IWarehouseInventory> inventories)
        {
            lock (_items)
            {
                foreach (var inventory in inventories)
                {
                    _items.RemoveAll(i => SameEntry(i.CatalogKey, inventory.CatalogKey) && i.WarehouseCode == inventory.WarehouseCode);
                    _items.Add(new WarehouseInventory(inventory));
                }
            }
        }

        public void Delete(IEnumerable<CatalogKey> catalogKeys, IEnumerable<IWarehouse> warehouses)
        {
            var entryCodes = catalogKeys.Select(k => k.CatalogEntryCode).ToList();
            var codes = warehouses.Select(w => w.Code).ToList();
            lock (_items)
            {
                _items.RemoveAll(i => entryCodes.Contains(i.CatalogKey?.CatalogEntryCode) && codes.Contains(i.WarehouseCode));
            }
        }
    }
}
