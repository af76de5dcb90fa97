using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using System.Web.Http.Description;
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Construction;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Persistence;
using EPiServer.Integration.Util;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Inventory;
using Warehouse = Mediachase.Commerce.Inventory.Warehouse;
using WarehouseInventory = EPiServer.Integration.Models.Catalog.WarehouseInventory;

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// Controller responsible for processing web api requests for warehouse inventory.
    /// </summary>
    /// <remarks>
    /// One can extend this controller: create a derived class (make sure it contains an
    /// appropriate "RouteAttribute" on it's class declaration), override any (or all) of the
    /// virtual members and re-implement the request handling as he/she desires.
    /// 
    /// That way he/she may apply the customization on a "per endpoint" approach, which may
    /// be exactly what he/she needs.
    ///
    /// One may not need to write the extending controller from scratch; he/she may "steal"
    /// from the default implementation (which can be found in the various root "Get",
    /// "Put", "Post" and "Delete" methods) as much as he/she desires.
    /// </remarks>
    [RequireHttps]
    [Authorize]
    [RoutePrefix("episerverapi/commerce")]
    public class WarehouseInventoryController : ApiController
    {
        // Make sure the controller has all it's dependencies passed by constructor injection
        public WarehouseInventoryController(ICatalogSystem catalogSystem, IWarehouseRepository warehouseRepository, IWarehouseInventoryService warehouseInventoryService) {
            // Factory and committer are built here rather than injected, so a derived controller
            // gets them without extra registrations; only the catalog system, warehouse repository
            // and inventory service come from the container.
            _logger.Logger.Debug((string.Format("Constructing {0}.", typeof(WarehouseInventoryController).AssemblyQualifiedName)));
            _catalogSystem = catalogSystem;
            _warehouseRepository = warehouseRepository;
            _warehouseInventoryService = warehouseInventoryService;
            _variationsResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.Variations);
            _warehouseInventoryModelFactory = new WarehouseInventoryModelFactory();
            _warehouseInventoryModelCommitter = new WarehouseInventoryModelCommitter(warehouseRepository, warehouseInventoryService);
        }

        /// <summary>
        /// Gets a list of inventories associated to the specifed catalog entry/variation.
        /// </summary>
        /// <param name="code">The code of the catalog entry/variation.</param>
        [ResponseType(typeof(IEnumerable<WarehouseInventory>))]
        [HttpGet, Route("entries/{code}/inventories", Name = "GetCatalogEntryWarehouseInventories")]
        [AcceptVerbs("GET")]
        public virtual IHttpActionResult GetCatalogEntryWarehouseInventories(string code) {
            // Every action checks the catalog entry before anything else, so an unknown entry code
            // gives 404 even when the warehouse code or body would also be invalid.
            _logger.LogGet("GetCatalogEntryWarehouseInventories", this.Request, code);
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);
            if (entry == null)
                return NotFound();
            return Ok(_warehouseInventoryModelFactory.GetWarehouseInventories(entry));
        }

        /// <summary>
        /// Gets the inventory associated to the specifed catalog entry/variation and warehouse.
        /// </summary>
        /// <param name="code">The code of the catalog entry/variation.</param>
        /// <param name="warehouseCode">The code of the warehouse.</param>
        [HttpGet, Route("entries/{code}/inventories/{warehouseCode}", Name = "GetCatalogEntryWarehouseInventory")]
        [ResponseType(typeof(WarehouseInventory))]
        [AcceptVerbs("GET")]
        public virtual IHttpActionResult GetCatalogEntryWarehouseInventory(string code, string warehouseCode) {
            _logger.LogGet("GetCatalogEntryWarehouseInventory", this.Request, code, warehouseCode);
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);
            if (entry == null)
                return NotFound();
            // Warehouse lookup loads the full warehouse list and matches codes with case-sensitive
            // string equality; a code differing only in case is treated as missing and yields 404.
            var warehouse = _warehouseRepository.List().FirstOrDefault(x => x.Code == warehouseCode);
            if (warehouse == null)
                return NotFound();
            // The entry and warehouse both exist at this point, but the factory decides what is
            // returned when no inventory row exists for the pair.
            return Ok(_warehouseInventoryModelFactory.GetWarehouseInventory(entry, warehouseCode));
        }

        /// <summary>
        /// Adds a given inventory for a given variation/catalog entry.
        /// </summary>
        /// <param name="code">The code of the catalog entry/variation.</param>
        /// <param name="warehouseInventory">The inventory.</param>
        [Route("entries/{code}/inventories", Name = "CreateCatalogEntryWarehouseInventory")]
        [AcceptVerbs("POST")]
        [HttpPost]
        public virtual IHttpActionResult PostCatalogEntryWarehouseInventory(string code, [FromBody] WarehouseInventory warehouseInventory) {
            _logger.LogPost("PostCatalogEntryWarehouseInventory", this.Request, code);
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);
            if (entry == null)
                return NotFound();
            try {
                // The body's own warehouse code decides where the inventory is saved; the entry
                // is the one the route names.
                warehouseInventory.CatalogEntryCode = code;
                _warehouseInventoryModelCommitter.SaveWarehouseInventory(warehouseInventory);
            }
            catch (Exception exception) {
                // Any save failure becomes a 500 whose message and details reach the client,
                // because error details are always included by the start-up configuration.
                return InternalServerError(exception);
            }
            // Location points at the single-inventory GET route, so that route name must stay
            // "GetCatalogEntryWarehouseInventory" or this response fails to build.
            return CreatedAtRoute("GetCatalogEntryWarehouseInventory", new { code = code, warehouseCode = warehouseInventory.WarehouseCode }, warehouseInventory);
        }

        /// <summary>
        /// Sets the inventory for a given varitaion/catalog entry and warehouse. If an inventory does not already exists for these,
        /// one is created.
        /// </summary>
        /// <param name="code">The code of the catalog entry/variation.</param>
        /// <param name="warehouseCode">The code of the warehouse.</param>
        /// <param name="warehouseInventory">The inventory.</param>
        [AcceptVerbs("PUT")]
        [HttpPut]
        [Route("entries/{code}/inventories/{warehouseCode}", Name = "UpdateCatalogEntryWarehouseInventory")]
        public virtual IHttpActionResult PutCatalogEntryWarehouseInventory(string code, string warehouseCode, [FromBody] WarehouseInventory warehouseInventory) {
            _logger.LogPut("PutCatalogEntryWarehouseInventory", this.Request, code, warehouseCode);
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);
            if (entry == null)
                return NotFound();
            // The save below writes the inventory of the entry and warehouse the route names.
            var warehouse = _warehouseRepository.List().FirstOrDefault(x => x.Code == warehouseCode);
            if (warehouse == null)
                return NotFound();
            try {
                warehouseInventory.CatalogEntryCode = code;
                warehouseInventory.WarehouseCode = warehouseCode;
                _warehouseInventoryModelCommitter.SaveWarehouseInventory(warehouseInventory);
            }
            catch (Exception exception) {
                return InternalServerError(exception);
            }
            // Returns 204 whether the committer inserted a new inventory or updated an existing
            // one.
            return StatusCode(System.Net.HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes an existing inventory for a given variation/catalog entry and warehouse.
        /// </summary>
        /// <param name="code">The code of the catalog entry/variation.</param>
        /// <param name="warehouseCode">The code of the warehouse.</param>
        [Route("entries/{code}/inventories/{warehouseCode}", Name = "DeleteCatalogEntryWarehouseInventory")]
        [HttpDelete]
        [AcceptVerbs("DELETE")]
        public virtual IHttpActionResult DeleteCatalogEntryWarehouseInventory(string code, string warehouseCode) {
            _logger.LogDelete("DeleteCatalogEntryWarehouseInventory", this.Request, code, warehouseCode);
            if (!ModelState.IsValid)
                return BadRequest(ModelState);
            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);
            if (entry == null)
                return NotFound();
            var warehouse = _warehouseRepository.List().FirstOrDefault(x => x.Code == warehouseCode);
            if (warehouse == null)
                return NotFound();
            // Snapshot is read before deletion so the response can echo the removed inventory;
            // reading it afterwards would no longer reflect the deleted values.
            var warehouseInventory = _warehouseInventoryModelFactory.GetWarehouseInventory(entry, warehouseCode);
            try {
                // Deletion uses the route code with the entry's application id, and wraps the
                // found warehouse in a new Warehouse instance for the service call.
                _warehouseInventoryService.Delete(
                    new List<CatalogKey>() { new CatalogKey(entry.ApplicationId, code) },
                    new List<Warehouse>() { new Warehouse(warehouse) });
            }
            catch (Exception exception) {
                return InternalServerError(exception);
            }
            return Ok(warehouseInventory);
        }

        /// <summary>
        /// Logger is static and shared by all controller instances, while the other dependencies
        /// are per-instance because Web API creates a controller per request.
        /// </summary>
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(WarehouseInventoryController));
        private readonly ICatalogSystem _catalogSystem;
        private readonly IWarehouseRepository _warehouseRepository;
        private readonly IWarehouseInventoryService _warehouseInventoryService;
        private readonly CatalogEntryResponseGroup _variationsResponseGroup;
        private readonly WarehouseInventoryModelFactory _warehouseInventoryModelFactory;
        private readonly WarehouseInventoryModelCommitter _warehouseInventoryModelCommitter;
    }
}
