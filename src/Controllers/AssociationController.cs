/*
 * Serves the associations of a catalog entry to authorized callers over HTTPS, addressed by entry
 * code and association name. Each action first logs the call and answers 400 for an invalid model
 * state. It then loads the entry through the catalog system with the associations response group
 * and answers 404 when the entry or the named association is absent. Reads map the loaded entry to
 * models through the association factory, and create and update hand the request body to the
 * committer. Delete edits the association rows directly and saves them back through the catalog
 * system. A failed save or delete comes back as 500 carrying the exception.
 */
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Construction;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Persistence;
using EPiServer.Integration.Util;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Managers;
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
    public class AssociationController : ApiController
    {
        private readonly ICatalogSystem _catalogSystem;
        /// <summary>
        /// Built once in the constructor and passed to every GetCatalogEntry lookup, so each loaded
        /// entry has its Associations collection filled.
        /// </summary>
        private readonly CatalogEntryResponseGroup _associationResponseGroup;
        private readonly AssociationModelFactory _associationModelFactory;
        private readonly AssociationModelCommitter _associationModelCommitter;
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(AssociationController));

        /// <summary>
        /// The factory and committer wrap the same catalog system the actions query, so reads and
        /// writes go through one instance.
        /// </summary>
        public AssociationController(ICatalogSystem catalogSystem)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(AssociationController).AssemblyQualifiedName));
            _catalogSystem = catalogSystem;
            _associationResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.Associations);
            _associationModelFactory = new AssociationModelFactory(catalogSystem);
            _associationModelCommitter = new AssociationModelCommitter(catalogSystem);
        }

        [HttpGet]
        [Route("entries/{code}/associations", Name = "GetCatalogAssociations")]
        [AcceptVerbs("GET")]
        [ResponseType(typeof(System.Collections.Generic.IEnumerable<Association>))]
        public virtual IHttpActionResult GetCatalogAssociations(string code)
        {
            // Logging comes before validation, so rejected requests are logged too.
            _logger.LogGet("GetCatalogAssociations", Request, new[] { code });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntryDto = _catalogSystem.GetCatalogEntry(code, _associationResponseGroup);
            if (catalogEntryDto == null)
            {
                return NotFound();
            }

            // Answers 200 with the factory's models for the associations of the loaded entry.
            return Ok(_associationModelFactory.GetAssociations(catalogEntryDto));
        }

        [Route("entries/{code}/associations/{name}", Name = "GetCatalogAssociation")]
        [AcceptVerbs("GET")]
        [ResponseType(typeof(Association))]
        [HttpGet]
        public virtual IHttpActionResult GetCatalogAssociation(string code, string name)
        {
            _logger.LogGet("GetCatalogAssociation", Request, new[] { code, name });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntryDto = _catalogSystem.GetCatalogEntry(code, _associationResponseGroup);
            if (catalogEntryDto == null)
            {
                return NotFound();
            }

            // Names match ignoring case under the invariant culture, so a route name "Accessories"
            // finds an association stored as "accessories". If several names differ only by case,
            // the first one wins.
            var association = catalogEntryDto.Associations.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (association == null)
            {
                return NotFound();
            }

            // The factory gets both the entry and the chosen association, so the model can draw on
            // the owning entry.
            return Ok(_associationModelFactory.GetAssociation(catalogEntryDto, association));
        }

        [Route("entries/{code}/associations", Name = "PostCatalogAssociation")]
        [AcceptVerbs("POST")]
        [HttpPost]
        public virtual IHttpActionResult PostCatalogAssociation(string code, [FromBody] Association association)
        {
            _logger.LogPost("PostCatalogAssociation", Request, new[] { code });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntryDto = _catalogSystem.GetCatalogEntry(code, _associationResponseGroup);
            if (catalogEntryDto == null)
            {
                return NotFound();
            }
            // Only the save is guarded, and any exception from it becomes a 500 response carrying
            // that exception.
            try
            {
                _associationModelCommitter.SaveCatalogAssociation(catalogEntryDto, association);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // The 201 Location points at the GetCatalogAssociation route, built from the entry's
            // ID as the code and the body's association name. The body is echoed back as it was
            // posted.
            return CreatedAtRoute("GetCatalogAssociation", new { code = catalogEntryDto.ID, name = association.Name }, association);
        }

        [Route("entries/{code}/associations/{name}", Name = "UpdateCatalogEntryAssociation")]
        [AcceptVerbs("PUT")]
        [HttpPut]
        public virtual IHttpActionResult PutCatalogEntryAssociation(string code, string name, [FromBody] Association association)
        {
            _logger.LogPut("PutCatalogAssociation", Request, new[] { code, name });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogEntryDto = _catalogSystem.GetCatalogEntry(code, _associationResponseGroup);
            if (catalogEntryDto == null)
            {
                return NotFound();
            }

            // Uses the same case-insensitive match as the GET. A name that isn't found gives 404,
            // so PUT cannot create an association.
            var requestedAssociation = catalogEntryDto.Associations.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (requestedAssociation == null)
            {
                return NotFound();
            }

            try
            {
                // The saved association comes from the request body under the name of the one
                // found above, so the association the route names is the one written.
                association.Name = requestedAssociation.Name;
                _associationModelCommitter.SaveCatalogAssociation(catalogEntryDto, association);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
            // A successful update answers 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        [AcceptVerbs("DELETE")]
        [HttpDelete]
        [Route("entries/{code}/associations/{name}", Name = "DeleteCatalogAssociation")]
        public virtual IHttpActionResult DeleteCatalogAssociation(string code, string name)
        {
            _logger.LogDelete("DeleteCatalogAssociation", Request, new[] { code, name });
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Delete works at the row level. It needs the numeric CatalogEntryId to load the
            // entry's association tables, and a DTO with no CatalogEntry rows counts as not found,
            // the same as null.
            var entryDto = _catalogSystem.GetCatalogEntryDto(code, _associationResponseGroup);
            if (entryDto == null || entryDto.CatalogEntry.Count == 0)
            {
                return NotFound();
            }
            // This DTO holds both the CatalogAssociation rows and the CatalogEntryAssociation rows
            // that refer to them, so one save can write changes to both tables.
            var catalogEntryAssociationDto = _catalogSystem.GetCatalogAssociationDtoByEntryId(entryDto.CatalogEntry.First().CatalogEntryId);
            var associationRow = catalogEntryAssociationDto.CatalogAssociation.FirstOrDefault(x => x.AssociationName.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            if (associationRow == null)
            {
                return NotFound();
            }

            // The entry is loaded as an object before anything is deleted, so the removed
            // association can still be mapped into the response afterwards.
            var catalogEntry = _catalogSystem.GetCatalogEntry(code, _associationResponseGroup);
            var associationInDictionary = catalogEntry.Associations.FirstOrDefault(x => x.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
            try
            {
                // Each member row whose CatalogAssociationId matches the association is marked
                // deleted, and then the association row itself. The single SaveCatalogAssociation
                // call below writes all of these marks.
                foreach (var catalogEntryAssociationRow in catalogEntryAssociationDto.CatalogEntryAssociation
                    .Where(x => x.CatalogAssociationId == associationRow.CatalogAssociationId))
                {
                    catalogEntryAssociationRow.Delete();
                }
                associationRow.Delete();
                _catalogSystem.SaveCatalogAssociation(catalogEntryAssociationDto);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // Answers 200 with the association as it stood before deletion, mapped from the entry
            // loaded above.
            return Ok(_associationModelFactory.GetAssociation(catalogEntry, associationInDictionary));
        }
    }
}
