/*
 * Writes a warehouse model into the inventory repository, updating the warehouse stored under the
 * model's code or creating one if none exists. Every contact and flag field is copied from the
 * model, and Modified is stamped with the current UTC time on each save.
 */
using System;
using Mediachase.Commerce.Inventory;

namespace EPiServer.Integration.Persistence
{
	// reads and writes warehouse models
	internal class WarehouseModelCommitter
	{
		private readonly IWarehouseRepository _warehouseRepository;

		public WarehouseModelCommitter(IWarehouseRepository warehouseRepository)
		{
			_warehouseRepository = warehouseRepository;
		}

		public void SaveWarehouse(Models.Catalog.Warehouse model)
		{
			Warehouse warehouse = null;
			// The model's code is the lookup key, so saving two models with the same code updates
			// one warehouse.
			IWarehouse existing = _warehouseRepository.Get(model.Code);
			if (existing != null)
			{
				// An existing warehouse keeps its stored ApplicationId, Code and Created; the
				// model's ApplicationId is used only when creating.
				warehouse = new Warehouse(existing);
			}
			else
			{
				// creating a new item
				warehouse = new Warehouse
				            	{
				            		ContactInformation = new WarehouseContactInformation(),
				            		ApplicationId = model.ApplicationId,
				            		Code = model.Code,
				            		Created = DateTime.UtcNow
				            	};
			}

			// Model values overwrite stored ones as given, so a null model field sets the matching
			// stored field to null.
			WarehouseContactInformation contactInformation = warehouse.ContactInformation as WarehouseContactInformation;
			contactInformation.City = model.City;
			contactInformation.CountryCode = model.CountryCode;
			contactInformation.CountryName = model.CountryName;
			contactInformation.DaytimePhoneNumber = model.DaytimePhoneNumber;
			contactInformation.Email = model.Email;
			contactInformation.EveningPhoneNumber = model.EveningPhoneNumber;
			contactInformation.FaxNumber = model.FaxNumber;
			contactInformation.FirstName = model.FirstName;
			contactInformation.LastName = model.LastName;
			contactInformation.Line1 = model.Line1;
			contactInformation.Line2 = model.Line2;
			contactInformation.Organization = model.Organization;
			contactInformation.PostalCode = model.PostalCode;
			contactInformation.RegionCode = model.RegionCode;
			contactInformation.RegionName = model.RegionName;
			contactInformation.State = model.State;
			warehouse.FulfillmentPriorityOrder = model.FulfillmentPriorityOrder;
			warehouse.IsActive = model.IsActive;
			warehouse.IsDeliveryLocation = model.IsDeliveryLocation;
			warehouse.IsFulfillmentCenter = model.IsFulfillmentCenter;
			warehouse.IsPickupLocation = model.IsPickupLocation;
			warehouse.IsPrimary = model.IsPrimary;
			warehouse.Modified = DateTime.UtcNow;
			warehouse.Name = model.Name;
			warehouse.SortOrder = model.SortOrder;

			_warehouseRepository.Save(warehouse);
		}
	}
}
