using System.Net;
using System.Web.Http;
using System.Web.Http.Description;
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Construction;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Persistence;
using EPiServer.Integration.Util;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using Mediachase.Commerce.Pricing;
using System;
using System.Collections.Generic;
using Price = EPiServer.Integration.Models.Catalog.Price;

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// Interaction with pricing classes
    /// </summary>
    [RequireHttps]
    [RoutePrefix("episerverapi/commerce")]
    [Authorize]
    public class PriceController : ApiController
    {
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(PriceController));

        private readonly ICatalogSystem _catalogSystem;
        private readonly IPriceDetailService _priceDetailService;
        private readonly Mediachase.Commerce.Catalog.Managers.CatalogEntryResponseGroup _fullResponseGroup;
        private readonly PriceModelFactory _priceModelFactory;
        private readonly PriceModelCommitter _priceModelCommitter;

        /// <summary>
        /// Initializes a new instance of the <see cref="PriceController"/> class.
        /// </summary>
        /// <param name="catalogSystem">The catalog system.</param>
        /// <param name="priceDetailService">The price detail service.</param>
        /// <param name="referenceConverter">The reference converter.</param>
        /// <remarks>
        /// get price info from the catalog API
        /// </remarks>
        public PriceController(ICatalogSystem catalogSystem, IPriceDetailService priceDetailService, ReferenceConverter referenceConverter)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(PriceController).AssemblyQualifiedName));
            _catalogSystem = catalogSystem;
            _priceDetailService = priceDetailService;
            // The full response group loads the entry with all its data, which the price factory
            // reads from.
            _fullResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryFull);
            _priceModelFactory = new PriceModelFactory(_priceDetailService, referenceConverter);
            _priceModelCommitter = new PriceModelCommitter(priceDetailService);
        }

        /// <summary>
        /// Gets all price information for a catalog entry
        /// </summary>
        /// <param name="code">The catalog entry code string.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">The catalog entry code does not exist</response>
        [Route("entries/{code}/prices", Name = "GetCatalogEntryPrices")]
        [ResponseType(typeof(IEnumerable<Price>))]
        [HttpGet]
        [AcceptVerbs("GET")]
        public virtual IHttpActionResult GetCatalogEntryPrices(string code)
        {
            _logger.LogGet(nameof(GetCatalogEntryPrices), Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntry = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);

            if (catalogEntry == null)
            {
                return NotFound();
            }

            // An entry with no prices still returns 200 with whatever the factory yields.
            return Ok(_priceModelFactory.GetPrices(catalogEntry));
        }

        /// <summary>
        /// Gets a specific price by PriceValueId
        /// </summary>
        /// <param name="code">The catalog entry code string.</param>
        /// <param name="priceValueId">The price value identifier.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">The catalog entry code does not exist</response>
        [HttpGet]
        [AcceptVerbs("GET")]
        [Route("entries/{code}/prices/{priceValueId:long}", Name = "GetCatalogEntryPrice")]
        [ResponseType(typeof(Price))]
        public virtual IHttpActionResult GetCatalogEntryPrice(string code, long priceValueId)
        {
            // Both route values are logged as strings, so the long id is converted first.
            _logger.LogGet(nameof(GetCatalogEntryPrice), Request, new[] { code, priceValueId.ToString() });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntry = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);

            if (catalogEntry == null)
            {
                return NotFound();
            }

            // A price of another entry is not found under this code.
            var priceValue = _priceDetailService.Get(priceValueId);
            if (priceValue == null || priceValue.CatalogKey.CatalogEntryCode != catalogEntry.ID)
            {
                return NotFound();
            }

            return Ok(_priceModelFactory.GetPrice(priceValue));
        }
        
        /// <summary>
        /// Creates the catalog entry price.
        /// </summary>
        /// <param name="code">The catalog entry code string.</param>
        /// <param name="price">The price object to save.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">The catalog entry code does not exist</response>
        /// <response code="500">Client could not save the catalog entry price</response>
        /// <response code="200">Returns the created Price</response>
        [HttpPost]
        [AcceptVerbs("POST")]
        [Route("entries/{code}/prices", Name = "PostCatalogEntryPrice")]
        public virtual IHttpActionResult PostCatalogEntryPrice(string code, [FromBody] Price price)
        {
            _logger.LogPost(nameof(PostCatalogEntryPrice), Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntry = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);

            if (catalogEntry == null)
            {
                return NotFound();
            }

            PriceDetailValue savedPrice;
            try
            {
                // The saved value is kept so its generated PriceValueId can be put in the Location
                // header.
                savedPrice = _priceModelCommitter.SavePrice(catalogEntry, price);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
            return
                CreatedAtRoute("GetCatalogEntryPrice", new { code = code, priceValueId = savedPrice.PriceValueId }, price);
        }

        /// <summary>
        /// Updates the catalog entry price.
        /// </summary>
        /// <param name="code">The catalog entry code string.</param>
        /// <param name="priceValueId">The price value identifier.</param>
        /// <param name="price">The price object to update to.</param>
        /// <returns>HttpStatusCode 204, empty payload</returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">The catalog entry code does not exist</response>
        /// <response code="500">Client could not save the catalog entry price</response>
        /// <response code="204">Updated successfully</response>
        [Route("entries/{code}/prices/{priceValueId:long}", Name = "UpdateCatalogEntryPrices")]
        [HttpPut]
        [AcceptVerbs("PUT")]
        public virtual IHttpActionResult PutCatalogEntryPrices(string code, long priceValueId, [FromBody] Price price)
        {
            _logger.LogPut("PutCatalogEntryPrice", Request, new[] { code, priceValueId.ToString() });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntry = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);
            if (catalogEntry == null)
            {
                return NotFound();
            }

            // The price has to exist for this entry; the save below takes its values from the
            // request body and writes them to the price the route names.
            var priceValue = _priceDetailService.Get(priceValueId);
            if (priceValue == null || priceValue.CatalogKey.CatalogEntryCode != catalogEntry.ID)
            {
                return NotFound();
            }

            try
            {
                price.PriceValueId = priceValueId;
                _priceModelCommitter.SavePrice(catalogEntry, price);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes the catalog price.
        /// </summary>
        /// <param name="code">The catalog entry code string.</param>
        /// <param name="priceValueId">The price value identifier.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">The catalog entry code does not exist or the priceValue does not exist for the catalog entry code</response>
        /// <response code="500">Client could not save the catalog entry price</response>
        /// <response code="200">Returns the deleted Price</response>
        [HttpDelete]
        [Route("entries/{code}/prices/{priceValueId:long}", Name = "DeleteCatalogPrice")]
        [AcceptVerbs("DELETE")]
        public virtual IHttpActionResult DeleteCatalogPrice(string code, long priceValueId)
        {
            _logger.LogDelete("DeleteCatalogEntryPrice", Request, new[] { code, priceValueId.ToString() });
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntry = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);
            if (catalogEntry == null)
            {
                return NotFound();
            }

            var priceValue = _priceDetailService.Get(priceValueId);
            if (priceValue == null || priceValue.CatalogKey.CatalogEntryCode != catalogEntry.ID)
            {
                return NotFound();
            }

            // The model is built before deleting, because the price value cannot be read
            // afterwards.
            var price = _priceModelFactory.GetPrice(priceValue);
            try
            {
                // The service takes a list of ids, so the single id is wrapped in one.
                _priceDetailService.Delete(new List<long>() { priceValueId });
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            return Ok(price);
        }
    }
}
