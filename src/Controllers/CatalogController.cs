/*
 * Serves catalogs to authorized callers over HTTPS for listing, reading, creating, updating and
 * deleting. A catalog is addressed by name: each lookup loads the full catalog DTO from the
 * catalog system and scans it for a case-insensitive match. Reads map catalog rows to models
 * through the catalog factory. Create and update pass the request body to the catalog committer,
 * and delete calls the catalog system directly with the matched catalog's numeric id. Save and
 * delete failures come back as 500 with the exception.
 */
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Construction;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Persistence;
using EPiServer.Integration.Util;
using Mediachase.Commerce.Catalog;
using System;
using System.Linq;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

namespace EPiServer.Integration.Controllers
{
    [Authorize]
    [RequireHttps]
    [RoutePrefix("episerverapi/commerce")]
    public class CatalogController : ApiController
    {
        private readonly ICatalogSystem _catalogSystem;
        private readonly CatalogModelCommitter _catalogModelCommitter;
        private readonly CatalogModelFactory _catalogModelFactory;
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(CatalogController));

        /// <summary>
        /// The factory and committer are built over the same catalog system the actions query.
        /// </summary>
        public CatalogController(ICatalogSystem catalogSystem)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(CatalogController).AssemblyQualifiedName));

            _catalogSystem = catalogSystem;
            _catalogModelFactory = new CatalogModelFactory(catalogSystem);
            _catalogModelCommitter = new CatalogModelCommitter(catalogSystem);
        }

        [Route("catalogs", Name = "GetCatalogs")]
        [AcceptVerbs("GET")]
        [ResponseType(typeof(System.Collections.Generic.IEnumerable<Catalog>))]
        [HttpGet]
        public virtual IHttpActionResult GetCatalogs()
        {
            _logger.LogGet("GetCatalogs", Request);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var catalogDto = _catalogSystem.GetCatalogDto();

            // Answers 200 with models for every catalog in the DTO.
            return Ok(_catalogModelFactory.GetCatalogs(catalogDto));
        }

        [HttpGet]
        [ResponseType(typeof(Catalog))]
        [AcceptVerbs("GET")]
        [Route("catalogs/{name}", Name = "GetCatalog")]
        public virtual IHttpActionResult GetCatalog(string name)
        {
            _logger.LogGet("GetCatalog", Request, new[] { name });
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Loads every catalog and takes the first row whose name equals the route name,
            // ignoring case under the invariant culture.
            var requestedCatalog = _catalogSystem.GetCatalogDto().Catalog.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (requestedCatalog == null)
            {
                return NotFound();
            }
            return Ok(_catalogModelFactory.GetCatalog(requestedCatalog));
        }

        [Route("catalogs", Name = "CreateCatalog")]
        [AcceptVerbs("POST")]
        [HttpPost]
        public virtual IHttpActionResult PostCatalog([FromBody] Catalog catalog)
        {
            _logger.LogPost("PostCatalog", Request);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // POST does no lookup before saving; the body goes straight to the committer.
            try
            {
                _catalogModelCommitter.SaveCatalog(catalog);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // The 201 Location is built from the body's name through the GetCatalog route, and the
            // posted catalog is echoed back.
            return CreatedAtRoute("GetCatalog", new { name = catalog.Name }, catalog);
        }

        [HttpPut]
        [Route("catalogs/{name}", Name = "UpdateCatalog")]
        [AcceptVerbs("PUT")]
        public virtual IHttpActionResult PutCatalog(string name, [FromBody] Catalog catalog)
        {
            _logger.LogPut("PutCatalog", Request, new[] { name });
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The lookup only decides between 404 and going on with the save.
            var requestedCatalog = _catalogSystem.GetCatalogDto().Catalog.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (requestedCatalog == null)
            {
                return NotFound();
            }

            try
            {
                // The body's catalog is saved under the name of the catalog the route names. The
                // lookup above makes sure it exists, so that a missing one returns 404.
                catalog.Name = requestedCatalog.Name;
                _catalogModelCommitter.SaveCatalog(catalog);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
            // A successful update answers 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        [Route("catalogs/{name}", Name = "DeleteCatalog")]
        [AcceptVerbs("DELETE")]
        [HttpDelete]
        public virtual IHttpActionResult DeleteCatalog(string name)
        {
            _logger.LogDelete("DeleteCatalog", Request, new[] { name });
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var requestedCatalog = _catalogSystem.GetCatalogDto().Catalog.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (requestedCatalog == null)
            {
                return NotFound();
            }
            // Need to get catalog model before deletion because not possible to get after deletion.
            var catalogModel = _catalogModelFactory.GetCatalog(requestedCatalog);

            try
            {
                // Deletes by the CatalogId of the matched row, not by name.
                _catalogSystem.DeleteCatalog(requestedCatalog.CatalogId);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
            // Answers 200 with the model captured before the delete.
            return Ok(catalogModel);
        }
    }
}
