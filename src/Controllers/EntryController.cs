/*
 * Serves catalog entries to authorized callers over HTTPS. It offers paged listing, reading by
 * code with or without a language, and create, update and delete. Lookups by code load the entry
 * with the full response group. The entry factory then builds the model, also using the meta data
 * context, price detail service and reference converter given to the constructor. Writes pass the
 * request body and the calling principal to the entry committer. Routes without a language code
 * pass string.Empty to the factory in its place.
 */
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Construction;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Persistence;
using EPiServer.Integration.Util;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Pricing;
using System;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

namespace EPiServer.Integration.Controllers
{
    [Authorize]
    [RequireHttps]
    [RoutePrefix("episerverapi/commerce")]
    public class EntryController : ApiController
    {
        private readonly ICatalogSystem _catalogSystem;
        private readonly EntryModelCommitter _entryModelCommitter;
        private readonly EntryModelFactory _entryModelFactory;
        /// <summary>
        /// Built once and passed to every lookup by code, so each loaded entry carries the full set
        /// of entry data that the factory and the 404 checks work from.
        /// </summary>
        private readonly CatalogEntryResponseGroup _fullResponseGroup;
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(EntryController));

        /// <summary>
        /// The factory and committer share the static CatalogContext.MetaDataContext along with the
        /// injected catalog system.
        /// </summary>
        public EntryController(ICatalogSystem catalogSystem, IPriceDetailService priceDetailService, ReferenceConverter referenceConverter)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(EntryController).AssemblyQualifiedName));
            _catalogSystem = catalogSystem;
            _entryModelFactory = new EntryModelFactory(catalogSystem, CatalogContext.MetaDataContext, priceDetailService, referenceConverter);
            _entryModelCommitter = new EntryModelCommitter(CatalogContext.MetaDataContext, catalogSystem);
            _fullResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryFull);
        }

        /// <summary>
        /// Both segments must be integers and default to 1 and 20, so a GET of "entries" with
        /// neither gets startPage 1 and pageSize 20.
        /// </summary>
        [AcceptVerbs("GET")]
        [Route("entries/{startPage:int=1}/{pageSize:int=20}", Name = "GetCatalogEntries")]
        [HttpGet]
        [ResponseType(typeof(Entries))]
        public virtual IHttpActionResult GetCatalogEntries(int startPage, int pageSize)
        {
            _logger.LogGet("GetCatalogEntries", Request, new[] { startPage.ToString(), pageSize.ToString() });
            
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Paging values go to the factory as received. The controller does no range check on
            // them.
            return Ok(_entryModelFactory.CreateEntriesModel(string.Empty, startPage, pageSize));
        }

        /// <summary>
        /// Same paging as the route without a language, with the language code as the first
        /// segment.
        /// </summary>
        [HttpGet]
        [AcceptVerbs("GET")]
        [Route("{languageCode}/entries/{startPage:int=1}/{pageSize:int=20}", Name = "GetCatalogEntriesByLanguage")]
        [ResponseType(typeof(Entries))]
        public virtual IHttpActionResult GetCatalogEntries(string languageCode, int startPage, int pageSize)
        {
            _logger.LogGet("GetCatalogEntries", Request, new[] { languageCode, startPage.ToString(), pageSize.ToString() });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            return Ok(_entryModelFactory.CreateEntriesModel(languageCode, startPage, pageSize));
        }

        [Route("entries/{code}", Name = "GetCatalogEntry")]
        [AcceptVerbs("GET")]
        [ResponseType(typeof(Entry))]
        [HttpGet]
        public virtual IHttpActionResult GetCatalogEntry(string code)
        {
            _logger.LogGet("GetCatalogEntry", Request, new[] { code });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // Answers 404 when the catalog system returns no entry for the code.
            var entryDto = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);
            if (entryDto == null)
            {
                return NotFound();
            }
            return Ok(_entryModelFactory.CreateEntryModel(entryDto, string.Empty));
        }

        [HttpGet]
        [Route("{languageCode}/entries/{code}", Name = "GetCatalogEntryByLanguage")]
        [AcceptVerbs("GET")]
        [ResponseType(typeof(Entry))]
        public virtual IHttpActionResult GetCatalogEntry(string languageCode, string code)
        {
            _logger.LogGet("GetCatalogEntry", Request, new[] { languageCode, code });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The lookup ignores the language. Only the model built from the entry takes it into
            // account.
            var entryDto = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);
            if (entryDto == null)
            {
                return NotFound();
            }
            return Ok(_entryModelFactory.CreateEntryModel(entryDto, languageCode));
        }

        [Route("entries", Name = "CreateCatalogEntry")]
        [HttpPost]
        [AcceptVerbs("POST")]
        public virtual IHttpActionResult PostCatalogEntry([FromBody] Entry catalogEntry)
        {
            _logger.LogPost("PostCatalogEntry", Request);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            try
            {
                // The calling principal goes to the committer along with the entry.
                _entryModelCommitter.SaveCatalogEntryDto(catalogEntry, RequestContext.Principal);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // The 201 Location is built from the body's code through the GetCatalogEntry route,
            // and the posted entry is echoed back.
            return CreatedAtRoute("GetCatalogEntry", new { code = catalogEntry.Code }, catalogEntry);
        }

        [Route("entries/{code}", Name = "UpdateCatalogEntry")]
        [AcceptVerbs("PUT")]
        [HttpPut]
        public virtual IHttpActionResult PutCatalogEntry(string code, [FromBody] Entry catalogEntry)
        {
            _logger.LogPut("PutCatalogEntry", Request, new[] { code });

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            // The loaded entry serves only to answer 404 for an unknown code. The save below works
            // from the request body.
            var entryDto = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);
            if (entryDto == null)
            {
                return NotFound();
            }

            try
            {
                // The entry is saved from the request body together with the calling principal,
                // under the route {code}.
                catalogEntry.Code = code;
                _entryModelCommitter.SaveCatalogEntryDto(catalogEntry, RequestContext.Principal);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // A successful update answers 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        [Route("entries/{code}", Name = "DeleteCatalogEntry")]
        [AcceptVerbs("DELETE")]
        [HttpDelete]
        public virtual IHttpActionResult DeleteCatalogEntry(string code)
        {
            _logger.LogDelete("DeleteCatalogEntry", Request, new[] { code });
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }
            var entryDto = _catalogSystem.GetCatalogEntry(code, _fullResponseGroup);
            if (entryDto == null)
            {
                return NotFound();
            }

            // The model is built before the delete so the removed entry can still be returned
            // afterwards.
            var entryModel = _entryModelFactory.CreateEntryModel(entryDto, string.Empty);
            try
            {
                // Deletes by the numeric CatalogEntryId of the loaded entry rather than by code.
                _catalogSystem.DeleteCatalogEntry(entryDto.CatalogEntryId, false);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // Answers 200 with the model captured before deletion.
            return Ok(entryModel);
        }
    }
}
