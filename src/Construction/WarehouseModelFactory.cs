/*
 * Reads warehouses from IWarehouseRepository and maps them into flat Warehouse models for the API.
 * GetWarehouses maps the whole list and GetWarehouse picks one by code; both go through
 * MapWarehouse. The repository is queried afresh on every call.
 */
using EPiServer.Integration.Models.Catalog;
using Mediachase.Commerce.Inventory;
using System.Collections.Generic;
using System.Linq;
using Warehouse = EPiServer.Integration.Models.Catalog.Warehouse;

namespace EPiServer.Integration.Construction
{
    public class WarehouseModelFactory
    {
        private readonly IWarehouseRepository _warehouseRepository;

        public WarehouseModelFactory(IWarehouseRepository warehouseRepository)
        {
            _warehouseRepository = warehouseRepository;
        }

        public List<Warehouse> GetWarehouses()
        {
            // The output keeps the repository's order, and no filtering on IsActive or the
            // location flags is done here.
            return _warehouseRepository.List().Select(MapWarehouse).ToList();
        }

        public Warehouse GetWarehouse(string warehouseCode)
        {
            Warehouse model = null;
            // Each call lists all warehouses and scans them. String == is ordinal and
            // case-sensitive, so "WH1" does not match "wh1", and the first of any duplicate codes
            // wins. Null is returned when nothing matches.
            var warehouse = _warehouseRepository.List().FirstOrDefault(x => x.Code == warehouseCode);
            if (warehouse != null)
            {
                model = MapWarehouse(warehouse);
            }

            return model;
        }

        private Warehouse MapWarehouse(IWarehouse warehouse)
        {
            // The nested ContactInformation address, name, phone and email fields are flattened
            // onto the model beside the warehouse's own flags, priority and sort order. Every
            // value is copied unchanged, and ContactInformation is dereferenced for each field.
            var model = new Warehouse()
                      {
                          ApplicationId = warehouse.ApplicationId,
                          City = warehouse.ContactInformation.City,
                          Code = warehouse.Code,
                          CountryCode = warehouse.ContactInformation.CountryCode,
                          CountryName = warehouse.ContactInformation.CountryName,
                          DaytimePhoneNumber = warehouse.ContactInformation.DaytimePhoneNumber,
                          Email = warehouse.ContactInformation.Email,
                          EveningPhoneNumber = warehouse.ContactInformation.EveningPhoneNumber,
                          FaxNumber = warehouse.ContactInformation.FaxNumber,
                          FirstName = warehouse.ContactInformation.FirstName,
                          FulfillmentPriorityOrder = warehouse.FulfillmentPriorityOrder,
                          IsActive = warehouse.IsActive,
                          IsDeliveryLocation = warehouse.IsDeliveryLocation,
                          IsFulfillmentCenter = warehouse.IsFulfillmentCenter,
                          IsPickupLocation = warehouse.IsPickupLocation,
                          IsPrimary = warehouse.IsPrimary,
                          LastName = warehouse.ContactInformation.LastName,
                          Line1 = warehouse.ContactInformation.Line1,
                          Line2 = warehouse.ContactInformation.Line2,
                          Name = warehouse.Name,
                          Organization = warehouse.ContactInformation.Organization,
                          PostalCode = warehouse.ContactInformation.PostalCode,
                          RegionCode = warehouse.ContactInformation.RegionCode,
                          RegionName = warehouse.ContactInformation.RegionName,
                          SortOrder = warehouse.SortOrder,
                          State = warehouse.ContactInformation.State
                      };
            return model;
        }
    }
}
