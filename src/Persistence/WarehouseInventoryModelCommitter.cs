/*
 * Writes one stock record for a catalog entry in a named warehouse. The warehouse is looked up by
 * code. The stored inventory for the entry's code in that warehouse is fetched or a new record is
 * built, every quantity, date and flag is copied from the model, and the record is saved through
 * the inventory service.
 */
using System.Collections.Generic;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Inventory;
using EPiServer.Integration.Models.Catalog;
using System;
using System.Linq;

namespace EPiServer.Integration.Persistence
{
    internal class WarehouseInventoryModelCommitter
    {
        private readonly IWarehouseRepository _warehouseRepository;
        private readonly IWarehouseInventoryService _warehouseInventoryService;

        public WarehouseInventoryModelCommitter(IWarehouseRepository warehouseRepository, IWarehouseInventoryService warehouseInventoryService)
        {
            this._warehouseRepository = warehouseRepository;
            this._warehouseInventoryService = warehouseInventoryService;
        }

        public void SaveWarehouseInventory(EPiServer.Integration.Models.Catalog.WarehouseInventory warehouseInventory)
        {
            // Holds at most one record. When no warehouse matches, it stays empty and Save is
            // still called with it.
            List<IWarehouseInventory> inventories = new List<IWarehouseInventory>();

            // All warehouses are listed, and the first one whose code matches exactly is used.
            IWarehouse warehouse = _warehouseRepository.List().FirstOrDefault(x => x.Code == warehouseInventory.WarehouseCode);
            if (warehouse != null)
            {
                // The catalog key is built from the warehouse's application id and the entry code,
                // and the same key is used for a new record below.
                Mediachase.Commerce.Inventory.WarehouseInventory warehouseInventoryEntry = _warehouseInventoryService.Get(new CatalogKey(warehouse.ApplicationId, warehouseInventory.CatalogEntryCode), warehouse) as Mediachase.Commerce.Inventory.WarehouseInventory;
                if (warehouseInventoryEntry == null)
                {
                    warehouseInventoryEntry = new Mediachase.Commerce.Inventory.WarehouseInventory()
                    {
                        CatalogKey = new CatalogKey(warehouse.ApplicationId, warehouseInventory.CatalogEntryCode),
                        WarehouseCode = warehouse.Code
                    };
                }
                // TryParse sets the output to the default enum value on failure, so text that does
                // not parse is given Enabled afterwards.
                InventoryTrackingStatus inventoryStatus;
                if (!Enum.TryParse<InventoryTrackingStatus>(warehouseInventory.InventoryStatus, out inventoryStatus))
                    inventoryStatus = InventoryTrackingStatus.Enabled;
                // All values are overwritten from the model, including on an existing record, so a
                // field missing from the model replaces the stored value.
                warehouseInventoryEntry.AllowBackorder = warehouseInventory.AllowBackorder;
                warehouseInventoryEntry.AllowPreorder = warehouseInventory.AllowPreorder;
                warehouseInventoryEntry.BackorderAvailabilityDate = warehouseInventory.BackorderAvailabilityDate;
                warehouseInventoryEntry.BackorderQuantity = warehouseInventory.BackorderQuantity;
                warehouseInventoryEntry.InStockQuantity = warehouseInventory.InStockQuantity;
                warehouseInventoryEntry.PreorderAvailabilityDate = warehouseInventory.PreorderAvailabilityDate;
                warehouseInventoryEntry.PreorderQuantity = warehouseInventory.PreorderQuantity;
                warehouseInventoryEntry.ReorderMinQuantity = warehouseInventory.ReorderMinQuantity;
                warehouseInventoryEntry.ReservedQuantity = warehouseInventory.ReservedQuantity;
                warehouseInventoryEntry.InventoryStatus = inventoryStatus;
                inventories.Add(warehouseInventoryEntry);
            }
            _warehouseInventoryService.Save(inventories);
        }
    }
}
