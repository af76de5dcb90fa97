/*
 * Serves HTTPS-only, authorized HTTP endpoints under episerverapi/commerce that list, read,
 * create, update and delete the links between a catalog entry and a catalog node. Each action logs
 * the call, answers 400 for invalid model state, and then looks up the entry by code, answering
 * 404 if it is not found. Actions that address one relation also look up the node by code and pick
 * the relation row whose node id and entry id both match. Reads are shaped by the model factory
 * and create and update go through the committer, while delete removes the row from the fetched
 * relation DTO and saves that DTO back. The only shared state is the catalog system and the
 * helpers built once in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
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

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// Provides WebAPI to the basic operations on NodeEntryRelations
    /// </summary>
    [RoutePrefix("episerverapi/commerce")]
    [Authorize]
    [RequireHttps]
    public class NodeEntryRelationController : ApiController
    {
        /// <summary>
        /// Static, so one logger serves every controller instance.
        /// </summary>
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(NodeEntryRelationController));

        private readonly ICatalogSystem _catalogSystem;
        /// <summary>
        /// Passed to every GetCatalogRelationDto call in this class.
        /// </summary>
        private readonly CatalogRelationResponseGroup _nodeEntryResponseGroup;
        private readonly NodeEntryRelationModelFactory _nodeEntryRelationModelFactory;
        private readonly NodeEntryRelationModelCommitter _nodeEntryRelationModelCommitter;
        /// <summary>
        /// Used for every entry lookup by code in this class.
        /// </summary>
        private readonly CatalogEntryResponseGroup _variationsResponseGroup;

        public NodeEntryRelationController(ICatalogSystem catalogSystem)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(NodeEntryRelationController).AssemblyQualifiedName));

            _catalogSystem = catalogSystem;
            // The response groups, factory and committer are built once per controller and then
            // only read by the actions.
            _nodeEntryResponseGroup = new CatalogRelationResponseGroup(
                CatalogRelationResponseGroup.ResponseGroup.NodeEntry);
            _variationsResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.Variations);
            _nodeEntryRelationModelFactory = new NodeEntryRelationModelFactory(catalogSystem);
            _nodeEntryRelationModelCommitter = new NodeEntryRelationModelCommitter(catalogSystem);
        }

        /// <summary>
        /// Returns a list of node-entry relations for the entry
        /// </summary>
        /// <param name="code">The code of the entry to retrieve nodes-entry relations for.</param>
        [Route("entries/{code}/nodeentryrelations", Name = "GetNodeEntryRelations"), AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(IEnumerable<NodeEntryRelation>))]
        public virtual IHttpActionResult GetNodeEntryRelations(string code)
        {
            _logger.LogGet(MethodBase.GetCurrentMethod().Name, Request, code);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The entry is what every relation in this action is scoped to, so a missing entry
            // ends the request before any relation query.
            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);

            if (entry == null)
            {
                return NotFound();
            }

            // The query uses the entry's catalog id with zero for the node and entry ids, and the
            // result is then filtered in memory by the entry id. For example, if catalog 3 holds
            // rows for entries 5 and 7, a request for entry 7 keeps only its rows.
            var entryNodes = _catalogSystem.GetCatalogRelationDto(entry.CatalogId, 0, 0,
                                                            String.Empty,
                                                            _nodeEntryResponseGroup)
                .NodeEntryRelation
                .Where(x => x.CatalogEntryId == entry.CatalogEntryId);

            // ToList materializes the filtered rows before the factory sees them; an entry with no
            // rows still gives 200 with whatever the factory builds from an empty list.
            return Ok(_nodeEntryRelationModelFactory.GetNodeEntryRelations(entry, entryNodes.ToList()));
        }

        /// <summary>
        /// Returns the node-entry relation between the entry and the node
        /// </summary>
        /// <param name="code">The code of the entry to relate with node.</param>
        /// <param name="nodeCode">The code of the node to relate entry with.</param>
        [Route("entries/{code}/nodeentryrelations/{nodeCode}", Name = "GetNodeEntryRelation"), AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(NodeEntryRelation))]
        public virtual IHttpActionResult GetNodeEntryRelation(string code, string nodeCode)
        {
            _logger.LogGet(MethodBase.GetCurrentMethod().Name, Request, code, nodeCode);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);

            if (entry == null)
            {
                return NotFound();
            }

            // A response group is created on each request here, unlike the entry group held in a
            // field.
            var nodeResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.ChildNodes);
            var node = _catalogSystem.GetCatalogNode(nodeCode, nodeResponseGroup);

            if (node == null)
            {
                return NotFound();
            }

            // Rows are queried by node id, then matched on both ids so that a link from the same
            // node to another entry is never returned. For example, if node 12 links to entries 5
            // and 7, a request for entry 7 gets the row holding 12 and 7.
            var entryNodeRelation = _catalogSystem.GetCatalogRelationDto(0, node.CatalogNodeId, 0,
                                                                           String.Empty,
                                                                           _nodeEntryResponseGroup)
                .NodeEntryRelation
                .FirstOrDefault(x => x.CatalogNodeId == node.CatalogNodeId &&
                                        x.CatalogEntryId == entry.CatalogEntryId);

            // The entry and the node can both exist with no link between them; that case also
            // answers 404, so the status alone does not say which lookup failed.
            if (entryNodeRelation == null)
            {
                return NotFound();
            }

            return Ok(_nodeEntryRelationModelFactory.GetNodeEntryRelation(node, entry, entryNodeRelation));
        }

        /// <summary>
        /// Relates the node to the entry
        /// </summary>
        /// <param name="code">The code of the entry to relate with node.</param>
        /// <param name="relation">The node entry relation model to save in the database.</param>
        [Route("entries/{code}/nodeentryrelations", Name = "PostNodeEntryRelation"), AcceptVerbs("POST")]
        [HttpPost]
        public virtual IHttpActionResult PostNodeEntryRelation(string code, [FromBody] NodeEntryRelation relation)
        {
            _logger.LogPost(MethodBase.GetCurrentMethod().Name, Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Only the entry is checked here; the node named in the body goes to the committer
            // without a lookup in this action.
            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);

            if (entry == null)
            {
                return NotFound();
            }

            try
            {
                // Any exception from the save becomes a 500 response that carries the exception.
                _nodeEntryRelationModelCommitter.SaveNodeEntryRelation(entry, relation);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            // The Location header points at the single-relation GET route, built from the route
            // code and the node code in the body; the body is echoed back as sent.
            return CreatedAtRoute("GetNodeEntryRelation", new { code = code, nodeCode = relation.NodeCode }, relation);
        }
        /// <summary>
        /// Updates the node to entry relation
        /// </summary>
        /// <param name="code">The code of the entry to update relatotin with node.</param>
        /// <param name="nodeCode">The code of the node to update relation with entry.</param>
        /// <param name="relation">The node entry representation to save in the database.</param>
        [Route("entries/{code}/nodeentryrelations/{nodeCode}", Name = "UpdateNodeEntryRelation"), AcceptVerbs("PUT")]
        [HttpPut]
        public virtual IHttpActionResult PutNodeEntryRelation(string code, string nodeCode, [FromBody] NodeEntryRelation relation)
        {
            _logger.LogPut(MethodBase.GetCurrentMethod().Name, Request, code, nodeCode);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Unlike POST, an update needs the entry, the node and an existing link between them,
            // and any missing one answers 404 before anything is saved.
            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);

            if (entry == null)
            {
                return NotFound();
            }

            var nodeResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.ChildNodes);
            var node = _catalogSystem.GetCatalogNode(nodeCode, nodeResponseGroup);

            if (node == null)
            {
                return NotFound();
            }

            var entryNodeRelation = _catalogSystem.GetCatalogRelationDto(0, node.CatalogNodeId, 0,
                                                                           string.Empty, _nodeEntryResponseGroup)
                .NodeEntryRelation
                .FirstOrDefault(x => x.CatalogNodeId == node.CatalogNodeId &&
                                        x.CatalogEntryId == entry.CatalogEntryId);

            if (entryNodeRelation == null)
            {
                return NotFound();
            }
            try
            {
                // The relation from the body is saved under the node the route names.
                relation.NodeCode = nodeCode;
                _nodeEntryRelationModelCommitter.SaveNodeEntryRelation(entry, relation);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            // A successful update answers 204 with no body.
            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Removes the entry node relation from the database.
        /// </summary>
        /// <param name="code">The code of the entry to remove relation from.</param>
        /// <param name="nodeCode">The code of the node to remove the relation from.</param>
        [Route("entries/{code}/nodeentryrelations/{nodeCode}", Name = "DeleteNodeEntryRelation"), AcceptVerbs("DELETE")]
        [HttpDelete]
        public virtual IHttpActionResult DeleteNodeEntryRelation(string code, string nodeCode)
        {
            _logger.LogDelete(MethodBase.GetCurrentMethod().Name, Request, code, nodeCode);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var entry = _catalogSystem.GetCatalogEntry(code, _variationsResponseGroup);

            if (entry == null)
            {
                return NotFound();
            }

            var nodeResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.ChildNodes);
            var node = _catalogSystem.GetCatalogNode(nodeCode, nodeResponseGroup);

            if (node == null)
            {
                return NotFound();
            }

            // The DTO is kept in a variable, not only its matching row, because the delete below
            // must save this same DTO back.
            var entryNodeRelationDto = _catalogSystem.GetCatalogRelationDto(0, node.CatalogNodeId, 0,
                                                                       String.Empty,
                                                                       _nodeEntryResponseGroup);

            // This null check exists only on the delete path; the GET and PUT actions read
            // NodeEntryRelation from the result directly.
            if (entryNodeRelationDto == null)
            {
                return NotFound();
            }

            var entryNodeRelation = entryNodeRelationDto
                .NodeEntryRelation
                .FirstOrDefault(x => x.CatalogNodeId == node.CatalogNodeId &&
                                            x.CatalogEntryId == entry.CatalogEntryId);

            if (entryNodeRelation == null)
            {
                return NotFound();
            }

            // The response model is built before deletion, while the row still holds its values,
            // so the reply can describe what was removed.
            var deletedRelation = _nodeEntryRelationModelFactory.GetNodeEntryRelation(node, entry, entryNodeRelation);

            try
            {
                // The row is deleted on the fetched DTO, and only the save that follows persists
                // the change, so both calls are needed and in this order.
                entryNodeRelation.Delete();
                _catalogSystem.SaveCatalogRelationDto(entryNodeRelationDto);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            // Delete answers 200 with the removed relation rather than 204.
            return Ok(deletedRelation);
        }
    }
}
