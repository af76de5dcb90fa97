using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Construction;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Persistence;
using EPiServer.Integration.Util;
using Mediachase.Commerce.Inventory;
using System.Collections.Generic;
using System.Linq;
using Warehouse = EPiServer.Integration.Models.Catalog.Warehouse;
using WarehouseInventory = EPiServer.Integration.Models.Catalog.WarehouseInventory;

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// Warehouse API
    /// </summary>
    [RequireHttps]
    [RoutePrefix("episerverapi/commerce")]
    [Authorize]
    public class WarehouseController : ApiController
    {
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(WarehouseController));

        private readonly IWarehouseRepository _warehouseRepository;
        private readonly WarehouseModelFactory _warehouseModelFactory;
        private readonly WarehouseModelCommitter _warehouseModelCommitter;

        /// <summary>
        /// Initializes a new instance of the <see cref="WarehouseController" /> class.
        /// </summary>
        /// <param name="warehouseRepository">The warehouse repository.</param>
        public WarehouseController(IWarehouseRepository warehouseRepository)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(WarehouseController).AssemblyQualifiedName));           
            _warehouseRepository = warehouseRepository;
            _warehouseModelFactory = new WarehouseModelFactory(warehouseRepository);
            _warehouseModelCommitter = new WarehouseModelCommitter(warehouseRepository);
        }
        
        /// <summary>
        /// Gets all warehouses
        /// </summary>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="200">Returns the list of Warehouse objects</response>
        [HttpGet]
        [AcceptVerbs("GET")]
        [Route("warehouses", Name = "GetWarehouses")]
        [ResponseType(typeof(IEnumerable<Warehouse>))]
        public virtual IHttpActionResult GetWarehouses()
        {
            _logger.LogGet(nameof(GetWarehouses), Request);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            return Ok(_warehouseModelFactory.GetWarehouses());
        }

        /// <summary>
        /// Gets the specified warehouse code.
        /// </summary>
        /// <param name="warehouseCode">The warehouse code.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">Could not find the specific warehouse to return.</response>
        [HttpGet]
        [AcceptVerbs("GET")]
        [Route("warehouses/{warehouseCode}", Name = "GetWarehouse")]
        [ResponseType(typeof(WarehouseInventory))]
        public virtual IHttpActionResult GetWarehouse(string warehouseCode)
        {
            // The log label is GetWarehouses even though this is the single-warehouse action.
            _logger.LogGet(nameof(GetWarehouses), Request, new[] { warehouseCode});

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Codes are compared with ==, which is ordinal and case-sensitive, and every warehouse
            // is listed to find one.
            var warehouse = _warehouseRepository.List().FirstOrDefault(x => x.Code == warehouseCode);
            if (warehouse == null)
            {
                return NotFound();
            }
            // The factory is asked again by code; the warehouse found above only proves that it
            // exists.
            return Ok(_warehouseModelFactory.GetWarehouse(warehouseCode));
        }

        /// <summary>
        /// Creates the specified warehouse.
        /// </summary>
        /// <param name="warehouse">The warehouse.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="500">Client could not save the warehouse</response>
        /// <response code="200">Returns the created Warehouse object</response>
        [HttpPost]
        [AcceptVerbs("POST")]
        [Route("warehouses", Name = "CreateWarehouse")]
        public virtual IHttpActionResult PostWarehouse([FromBody] Warehouse warehouse)
        {
            // Creation is logged through LogGet, so it is recorded as a GET.
            _logger.LogGet("PostWarehouse", Request);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                _warehouseModelCommitter.SaveWarehouse(warehouse);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // The new location uses the code from the request body, as the route needs no id.
            return CreatedAtRoute("GetWarehouse", new { warehouseCode = warehouse.Code }, warehouse);
        }

        /// <summary>
        /// Updates the specific warehouse.
        /// </summary>
        /// <param name="warehouseCode">The warehouse code.</param>
        /// <param name="warehouse">The warehouse.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">Could not find the specific warehouse</response>
        /// <response code="500">Client could not save the warehouse</response>
        /// <response code="204">Warehouse was successfully updated</response>
        [HttpPut]
        [AcceptVerbs("PUT")]
        [Route("warehouses/{warehouseCode}", Name = "UpdateWarehouse")]
        public virtual IHttpActionResult PutWarehouse(string warehouseCode, [FromBody] Warehouse warehouse)
        {
            _logger.LogPut("PutWarehouse", Request, warehouseCode);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The save uses the body under the code of the route.
            var existing = _warehouseRepository.List().FirstOrDefault(x => x.Code == warehouseCode);
            if (existing == null)
            {
                return NotFound();
            }
            try
            {
                warehouse.Code = existing.Code;
                _warehouseModelCommitter.SaveWarehouse(warehouse);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes the specified warehouse.
        /// </summary>
        /// <param name="warehouseCode">The warehouse code.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">Could not find the specific warehouse</response>
        /// <response code="500">Client could not save the warehouse</response>
        /// <response code="200">Warehouse was successfully deleted</response>
        [HttpDelete]
        [AcceptVerbs("DELETE")]
        [Route("warehouses/{warehouseCode}", Name = "DeleteWarehouse")]
        public virtual IHttpActionResult DeleteWarehouse(string warehouseCode)
        {
            _logger.LogDelete("DeleteWarehouse", Request, warehouseCode);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var existing = _warehouseRepository.List().FirstOrDefault(x => x.Code == warehouseCode);
            if (existing == null)
            {
                return NotFound();
            }

            // The response model is read before deletion, while the warehouse can still be found
            // by code.
            var modelToDelete = _warehouseModelFactory.GetWarehouse(warehouseCode);
            try
            {
                // Value throws if WarehouseId is null; that happens inside the try and so becomes
                // a 500.
                _warehouseRepository.Delete(existing.WarehouseId.Value);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return Ok(modelToDelete);
        }
    }
}
