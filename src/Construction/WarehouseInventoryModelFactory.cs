/*
 * Maps the warehouse inventory records already attached to a catalog Entry into flat API models.
 * It has no services and reads nothing beyond the entry. GetWarehouseInventories maps every record
 * and GetWarehouseInventory picks one by warehouse code; both use MapWarehouseInventory.
 */
using EPiServer.Integration.Models.Catalog;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.Commerce.Inventory;
using System.Collections.Generic;
using System.Linq;
using Entry = Mediachase.Commerce.Catalog.Objects.Entry;
using WarehouseInventory = EPiServer.Integration.Models.Catalog.WarehouseInventory;

namespace EPiServer.Integration.Construction
{
    public class WarehouseInventoryModelFactory
    {
        public List<WarehouseInventory> GetWarehouseInventories(Entry entry)
        {
            // An entry with no inventory holder, or with an empty array, yields an empty list, not
            // null.
            List<WarehouseInventory> models = new List<WarehouseInventory>();
            if (entry.WarehouseInventories != null && entry.WarehouseInventories.WarehouseInventory.Length > 0)
            {
                models = entry.WarehouseInventories.WarehouseInventory.Select(MapWarehouseInventory).ToList();
            }

            return models;
        }

        public WarehouseInventory GetWarehouseInventory(Entry entry, string warehouseCode)
        {
            // Returns null when the entry has no records or when none matches warehouseCode.
            WarehouseInventory model = null;
            if (entry.WarehouseInventories != null && entry.WarehouseInventories.WarehouseInventory.Length > 0)
            {
                // string.Equals compares ordinally and case-sensitively, so "WH1" does not match
                // "wh1"; if several records share a code, the first wins.
                var inventory = entry.WarehouseInventories.WarehouseInventory.FirstOrDefault(x => x.WarehouseCode.Equals(warehouseCode));
                if (inventory != null)
                {
                    model = MapWarehouseInventory(inventory);
                }
            }

            return model;
        }

        private WarehouseInventory MapWarehouseInventory(IWarehouseInventory inventory)
        {
            // The catalog key is split into ApplicationId and CatalogEntryCode, and
            // InventoryStatus is stored as its ToString() text; quantities and dates are copied
            // unchanged.
            var model = new WarehouseInventory()
                      {
                          ApplicationId = inventory.CatalogKey.ApplicationId,
                          AllowBackorder = inventory.AllowBackorder,
                          AllowPreorder = inventory.AllowPreorder,
                          BackorderAvailabilityDate = inventory.BackorderAvailabilityDate,
                          BackorderQuantity = inventory.BackorderQuantity,
                          CatalogEntryCode = inventory.CatalogKey.CatalogEntryCode,
                          InStockQuantity = inventory.InStockQuantity,
                          InventoryStatus = inventory.InventoryStatus.ToString(),
                          PreorderAvailabilityDate = inventory.PreorderAvailabilityDate,
                          PreorderQuantity = inventory.PreorderQuantity,
                          ReorderMinQuantity = inventory.ReorderMinQuantity,
                          ReservedQuantity = inventory.ReservedQuantity,
                          WarehouseCode = inventory.WarehouseCode
                      };
            return model;
        }
    }
}
