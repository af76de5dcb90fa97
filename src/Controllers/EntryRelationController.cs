using System;
using System.Linq;
using System.Collections.Generic;
using System.Net;
using System.Web.Http;
using System.Web.Http.Description;

using EPiServer.Integration.Configuration;
using EPiServer.Integration.Persistence;
using EPiServer.Integration.Security;
using EPiServer.Integration.Util;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Construction;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Objects;
using Entry = Mediachase.Commerce.Catalog.Objects.Entry;

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// Every action requires HTTPS and an authenticated caller; the route prefix is shared with the
    /// other catalog controllers, so route templates here must not collide with theirs.
    /// </summary>
    [RequireHttps]
    [RoutePrefix("episerverapi/commerce")]
    [Authorize]
    public class EntryRelationController : ApiController
    {
        /// <summary>
        /// One logger per controller type, shared across requests; each action logs its route name
        /// and arguments before any validation, so rejected calls are logged too.
        /// </summary>
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(EntryRelationController));

        private readonly ICatalogSystem _catalogSystem;
        /// <summary>
        /// Loads only the entry-level relation rows, which is all the lookups below read.
        /// </summary>
        private readonly CatalogRelationResponseGroup _catalogEntryResponseGroup;
        private readonly EntryRelationModelFactory _entryRelationModelFactory;
        private readonly EntryRelationModelCommitter _entryRelationModelCommitter;
        /// <summary>
        /// Entries are read with info only, since the actions need just the CatalogEntryId to find
        /// relation rows.
        /// </summary>
        private readonly CatalogEntryResponseGroup _infoResponseGroup;

        /// <summary>
        /// Constructs a new instance of <see cref="EntryRelationController"/>.
        /// </summary>
        /// <param name="catalogSystem">The underlying <see cref="ICatalogSystem"/> instance.</param>
        public EntryRelationController(ICatalogSystem catalogSystem)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(EntryRelationController).AssemblyQualifiedName));
            _catalogSystem = catalogSystem;
            // The factory and committer get the same catalog system, so reads and writes go
            // through one instance.
            _catalogEntryResponseGroup = new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.CatalogEntry);
            _infoResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.CatalogEntryInfo);
            _entryRelationModelFactory = new EntryRelationModelFactory(catalogSystem);
            _entryRelationModelCommitter = new EntryRelationModelCommitter(catalogSystem);
        }

        /// <summary>
        /// Returns the relations for an existing catalog entry.
        /// </summary>
        /// <param name="code">The code of the entry.</param>
        /// <returns>A list of the entry's relations.</returns>
        [AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(IEnumerable<EntryRelation>))]
        [Route("entries/{code}/entryrelations", Name = RouteNamesV1.GetEntryRelations)]
        public virtual IHttpActionResult GetEntryRelations(string code)
        {
            _logger.LogGet(RouteNamesV1.GetEntryRelations, Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _infoResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            // The zeros and empty string leave catalog, node and group unfiltered, so the result
            // holds the relation rows of this one entry.
            CatalogRelationDto entryRelationDto = _catalogSystem.GetCatalogRelationDto(0, 0, entry.CatalogEntryId, "", _catalogEntryResponseGroup);
            if (entryRelationDto == null)
            {
                return NotFound();
            }

            // An entry with no relations still yields a non-null DTO, so the caller gets an empty
            // list rather than 404.
            return Ok(_entryRelationModelFactory.GetEntryRelations(entry, entryRelationDto));
        }

        /// <summary>
        /// Gets an <see cref="EntryRelation"/>.
        /// </summary>
        /// <param name="code">
        /// The parent entry's code.
        /// </param>
        /// <param name="childCode">
        /// The child entry's code.
        /// </param>
        /// <param name="relationType">
        /// The relation type.
        /// </param>
        /// <returns>
        /// A response message with the <see cref="EntryRelation"/> in the content or empty content if the <see cref="EntryRelation"/> does not exist.
        /// </returns>
        [AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(EntryRelation))]
        [Route("entries/{code}/entryrelations/{childCode}/{relationType}", Name = RouteNamesV1.GetEntryRelation)]
        public virtual IHttpActionResult GetEntryRelation(string code, string childCode, string relationType)
        {
            _logger.LogGet(RouteNamesV1.GetEntryRelation, Request, code, childCode, relationType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _infoResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            // The child is looked up by code only to get its CatalogEntryId; relation rows store
            // ids, not codes.
            Entry child = _catalogSystem.GetCatalogEntry(childCode, _infoResponseGroup);
            if (child == null)
            {
                return NotFound();
            }

            // The DTO is not null-checked here, unlike in GetEntryRelations and
            // DeleteCatalogEntryRelation.
            CatalogRelationDto entryRelationDto = _catalogSystem.GetCatalogRelationDto(0, 0, entry.CatalogEntryId, "", _catalogEntryResponseGroup);

            // A relation is identified by parent id, child id and relation type together; the type
            // match is case-sensitive because string.Equals is ordinal.
            CatalogRelationDto.CatalogEntryRelationRow entryRelationRow = entryRelationDto.CatalogEntryRelation.FirstOrDefault(
                x => x.ChildEntryId == child.CatalogEntryId && x.ParentEntryId == entry.CatalogEntryId && x.RelationTypeId.Equals(relationType));

            if (entryRelationRow == null)
            {
                return NotFound();
            }

            EntryRelation entryRelation = _entryRelationModelFactory.GetEntryRelation(entry, child, entryRelationRow);

            return Ok(entryRelation);
        }

        /// <summary>
        /// Saves a new relation.
        /// </summary>
        /// <param name="code">
        /// The code of the entry to create the relation for.
        /// </param>
        /// <param name="relation">
        /// The relation.
        /// </param>
        /// <returns>
        /// A response message with location header and additional status information.
        /// </returns>
        /// <response code="400">The request was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">The entry was not found.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("POST")]
        [HttpPost]
        [Route("entries/{code}/entryrelations", Name = RouteNamesV1.PostCatalogRelation)]
        public virtual IHttpActionResult PostCatalogRelation(string code, [FromBody] EntryRelation relation)
        {
            _logger.LogPost(RouteNamesV1.PostCatalogRelation, Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _infoResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            try
            {
                // Nothing here checks for an existing relation with the same child and type, so
                // the committer decides how duplicates are handled.
                _entryRelationModelCommitter.SaveCatalogEntryRelation(entry, relation);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // The Location header points at GetEntryRelation built from the body's child code and
            // type, so it resolves only if those match what was saved.
            return CreatedAtRoute(RouteNamesV1.GetEntryRelation, new { code, childCode = relation.ChildEntryCode, relationType = relation.RelationType }, relation);
        }

        /// <summary>
        /// Updates a relation.
        /// </summary>
        /// <param name="code">The parent entry's code of the relation to change.</param>
        /// <param name="childCode">The child entry's code of the relation to change.</param>
        /// <param name="relationType">The type of relation.</param>
        /// <param name="relation">The new <see cref="EntryRelation"/> object.</param>
        /// <returns>A response message with content indicating if the opearation was successful.</returns>
        /// <response code="400">The payload was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">Couldn't find entry.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("PUT")]
        [HttpPut]
        [Route("entries/{code}/entryrelations/{childCode}/{relationType}", Name = RouteNamesV1.UpdateCatalogEntryRelation)]
        public virtual IHttpActionResult PutCatalogEntryRelation(string code, string childCode, string relationType, [FromBody] EntryRelation relation)
        {
            // Logged with the method name rather than a RouteNamesV1 constant, so log entries for
            // this route differ in form from the others.
            _logger.LogPut("PutCatalogEntryRelation", Request, code, childCode, relationType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _infoResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            Entry child = _catalogSystem.GetCatalogEntry(childCode, _infoResponseGroup);
            if (child == null)
            {
                return NotFound();
            }

            // The existence check ensures PUT answers 404 for a relation that does not exist
            // instead of creating it.
            CatalogRelationDto entryRelationDto = _catalogSystem.GetCatalogRelationDto(0, 0, entry.CatalogEntryId, "", _catalogEntryResponseGroup);
            CatalogRelationDto.CatalogEntryRelationRow entryRelationRow = entryRelationDto.CatalogEntryRelation.FirstOrDefault(
                x => x.ChildEntryId == child.CatalogEntryId && x.ParentEntryId == entry.CatalogEntryId && x.RelationTypeId.Equals(relationType));

            if (entryRelationRow == null)
            {
                return NotFound();
            }

            try
            {
                // The save uses the body under the route's childCode and relationType, so the
                // addressed relation is the one written.
                relation.ChildEntryCode = childCode;
                relation.RelationType = relationType;
                _entryRelationModelCommitter.SaveCatalogEntryRelation(entry, relation);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes a relation.
        /// </summary>
        /// <param name="code">The parent entry's code of the relation to delete.</param>
        /// <param name="childCode">The child entry's code of the relation to delete.</param>
        /// <param name="relationType">The type of relation.</param>
        /// <returns>A response message with content indicating if the deletion was successful.</returns>
        /// <response code="400">The request was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">Couldn't find entry.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("DELETE")]
        [HttpDelete]
        [Route("entries/{code}/entryrelations/{childCode}/{relationType}", Name = RouteNamesV1.DeleteCatalogEntryRelation)]
        public virtual IHttpActionResult DeleteCatalogEntryRelation(string code, string childCode, string relationType)
        {
            _logger.LogDelete(RouteNamesV1.DeleteCatalogEntryRelation, Request, code, childCode, relationType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _infoResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            Entry child = _catalogSystem.GetCatalogEntry(childCode, _infoResponseGroup);
            if (child == null)
            {
                return NotFound();
            }

            CatalogRelationDto entryRelationDto = _catalogSystem.GetCatalogRelationDto(0, 0, entry.CatalogEntryId, "", _catalogEntryResponseGroup);
            if (entryRelationDto == null)
            {
                return NotFound();
            }

            CatalogRelationDto.CatalogEntryRelationRow entryRelationRow = entryRelationDto.CatalogEntryRelation.FirstOrDefault(
                x => x.ChildEntryId == child.CatalogEntryId && x.ParentEntryId == entry.CatalogEntryId && x.RelationTypeId.Equals(relationType));

            if (entryRelationRow == null)
            {
                return NotFound();
            }

            // The model is built before the row is deleted, because a deleted DataRow can no
            // longer be read.
            EntryRelation entryRelation = _entryRelationModelFactory.GetEntryRelation(entry, child, entryRelationRow);

            try
            {
                // Delete only marks the row; nothing changes in the store until the DTO is saved
                // on the next line.
                entryRelationRow.Delete();
                _catalogSystem.SaveCatalogRelationDto(entryRelationDto);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(entryRelation);
        }
    }
}
