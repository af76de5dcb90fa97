using System.Web.Http;
using System.Web.Http.Description;
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Construction;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Persistence;
using EPiServer.Integration.Util;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// NodeRelation API
    /// </summary>
    [RequireHttps]
    [RoutePrefix("episerverapi/commerce")]
    [Authorize]
    public class NodeRelationController : ApiController
    {
        /// <summary>
        /// Shared by every instance of this controller, so it is created once per type rather than
        /// once per request.
        /// </summary>
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(NodeRelationController));
        private readonly ICatalogSystem _catalogSystem;
        private readonly CatalogRelationResponseGroup _catalogNodeResponseGroup;
        private readonly NodeRelationModelFactory _nodeRelationModelFactory;
        private readonly NodeRelationModelCommitter _nodeRelationModelCommitter;
        private readonly CatalogNodeResponseGroup _infoResponseGroup;

        /// <summary>
        /// Initializes a new instance of the <see cref="NodeRelationController"/> class.
        /// </summary>
        /// <param name="catalogSystem">The catalog system.</param>
        /// <remarks>
        /// get NodeRelation info from the catalog API
        /// </remarks>
        public NodeRelationController(ICatalogSystem catalogSystem)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(NodeRelationController).AssemblyQualifiedName));
            _catalogSystem = catalogSystem;
            // Limits relation lookups to node-to-node relations, so the CatalogNodeRelation table
            // is what comes back filled.
            _catalogNodeResponseGroup = new CatalogRelationResponseGroup(CatalogRelationResponseGroup.ResponseGroup.CatalogNode);
            // Node lookups only need the basic node info here; the relations are fetched
            // separately.
            _infoResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.CatalogNodeInfo);

            _nodeRelationModelFactory = new NodeRelationModelFactory(catalogSystem);
            _nodeRelationModelCommitter = new NodeRelationModelCommitter(catalogSystem);
        }

        /// <summary>
        /// Gets a list of node relations for a specific node.
        /// </summary>
        /// <param name="code">The node code string.</param>
        /// <returns>An IHttpActionResult</returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">Could not find a NodeRelation for the supplied node</response>
        /// <response code="200">Returns a NodeRelation</response>
        [HttpGet]
        [AcceptVerbs("GET")]
        [Route("nodes/{code}/noderelations", Name = "GetCatalogNodeRelations")]
        [ResponseType(typeof(IEnumerable<NodeRelation>))]
        public virtual IHttpActionResult GetCatalogNodeRelations(string code)
        {
            _logger.LogGet(nameof(GetCatalogNodeRelations), Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The code is resolved to a node first, because relations are keyed by the numeric
            // CatalogNodeId and not by code.
            var node = _catalogSystem.GetCatalogNode(code, _infoResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            // The zeros and the empty string leave catalog, entry and class type unrestricted, so
            // the query is scoped by the parent node id alone.
            var relations = _catalogSystem.GetCatalogRelationDto(0, node.CatalogNodeId, 0, "", _catalogNodeResponseGroup).CatalogNodeRelation;
            // A null table gives 404; an empty table still gives 200 with an empty list.
            if (relations == null)
            {
                return NotFound();
            }
            return Ok(_nodeRelationModelFactory.GetNodeRelations(node, relations.ToList()));
        }

        /// <summary>
        /// Gets a node relations for a specific node and specific child node.
        /// </summary>
        /// <param name="code">The node code string.</param>
        /// <param name="childCode">The child code code string.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">Could not find a NodeRelation for the Code</response>
        /// <response code="200">Returns a NodeRelation</response>
        [HttpGet]
        [AcceptVerbs("GET")]
        [Route("nodes/{code}/noderelations/{childCode}", Name = "GetCatalogNodeRelation")]
        [ResponseType(typeof(NodeRelation))]
        public virtual IHttpActionResult GetCatalogNodeRelation(string code, string childCode)
        {
            _logger.LogGet(nameof(GetCatalogNodeRelation), Request, code, childCode);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var node = _catalogSystem.GetCatalogNode(code, _infoResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            var child = _catalogSystem.GetCatalogNode(childCode, _infoResponseGroup);
            if (child == null)
            {
                return NotFound();
            }

            // The relation must match parent, child and the parent's catalog, so a link between
            // the same two nodes in another catalog is never returned.
            var relation = _catalogSystem.GetCatalogRelationDto(0, node.CatalogNodeId, 0, "", _catalogNodeResponseGroup).CatalogNodeRelation.FirstOrDefault(x => x.ChildNodeId == child.CatalogNodeId && x.ParentNodeId == node.CatalogNodeId && x.CatalogId == node.CatalogId);

            if (relation == null)
            {
                return NotFound();
            }
            return Ok(_nodeRelationModelFactory.GetNodeRelation(node, child, relation));
        }

        /// <summary>
        /// Creates a node relation for the childNode specified.
        /// </summary>
        /// <param name="code">The node code string.</param>
        /// <param name="relation">The noderelation object to save.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">Could not find a NodeRelation for the Code</response>
        /// <response code="500">Client could not save the NodeRelation</response>
        /// <response code="200">Returns the created NodeRelation</response>
        [HttpPost]
        [AcceptVerbs("POST")]
        [Route("nodes/{code}/noderelations", Name = "PostCatalogNodeRelation")]
        public virtual IHttpActionResult PostCatalogNodeRelation(string code, [FromBody] NodeRelation relation)
        {
            _logger.LogPost(nameof(PostCatalogNodeRelation), Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var node = _catalogSystem.GetCatalogNode(code, _infoResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            try
            {
                // Any failure in the committer is sent back to the caller as a 500 carrying the
                // exception.
                _nodeRelationModelCommitter.SaveCatalogNodeRelation(node, relation);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
            // The Location header is built from the child code in the request body, not from
            // anything read back after saving.
            return CreatedAtRoute("GetCatalogNodeRelation", new {code, childCode = relation.ChildNodeCode}, relation);
        }

        /// <summary>
        /// Updates the node relation.
        /// </summary>
        /// <param name="code">The node code string.</param>
        /// <param name="childCode">The child code string.</param>
        /// <param name="relation">The relation object to update to.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">Could not find a NodeRelation for the Code</response>
        /// <response code="500">Client could not save the NodeRelation</response>
        /// <response code="204">Updated successfully</response>
        [HttpPut]
        [AcceptVerbs("PUT")]
        [Route("nodes/{code}/noderelations/{childCode}", Name = "UpdateCatalogNodeRelation")]
        public virtual IHttpActionResult PutCatalogNodeRelation(string code, string childCode, [FromBody] NodeRelation relation)
        {
            _logger.LogPut(nameof(PutCatalogNodeRelation), Request, code, childCode);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var node = _catalogSystem.GetCatalogNode(code, _infoResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            var child = _catalogSystem.GetCatalogNode(childCode, _infoResponseGroup);
            if (child == null)
            {
                return NotFound();
            }

            // The existing relation is only checked for presence; the save below works from the
            // request body and the parent node, not from this row.
            var existRelation = _catalogSystem.GetCatalogRelationDto(0, node.CatalogNodeId, 0, "", _catalogNodeResponseGroup).CatalogNodeRelation.FirstOrDefault(x =>
                x.ChildNodeId == child.CatalogNodeId &&
                x.ParentNodeId == node.CatalogNodeId && 
                x.CatalogId == node.CatalogId);

            if (existRelation == null)
            {
                return NotFound();
            }
            try
            {
                relation.ChildNodeCode = childCode;
                _nodeRelationModelCommitter.SaveCatalogNodeRelation(node, relation);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            return StatusCode(System.Net.HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes the catalog node relation.
        /// </summary>
        /// <param name="code">The node code string.</param>
        /// <param name="childCode">The child code string.</param>
        /// <returns></returns>
        /// <response code="400">Model was not valid</response>
        /// <response code="404">Could not find a NodeRelation for the Code</response>
        /// <response code="500">Client could not save the NodeRelation</response>
        /// <response code="200">Returns the deleted NodeRelation</response>
        [HttpDelete]
        [AcceptVerbs("DELETE")]
        [Route("nodes/{code}/noderelations/{childCode}", Name = "DeleteCatalogNodeRelation")]
        public virtual IHttpActionResult DeleteCatalogNodeRelation(string code, string childCode)
        {
            // This log label is a literal string, unlike the nameof labels used by the other
            // actions.
            _logger.LogDelete("Delete(CatalogNodeRelation", Request, code, childCode);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var node = _catalogSystem.GetCatalogNode(code, _infoResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            var child = _catalogSystem.GetCatalogNode(childCode, _infoResponseGroup);
            if (child == null)
            {
                return NotFound();
            }

            // The whole DTO is kept because the deletion is persisted by saving it back, not by a
            // direct delete call.
            var relationDto = _catalogSystem.GetCatalogRelationDto(0, node.CatalogNodeId, 0, "", _catalogNodeResponseGroup);
            if (relationDto == null)
            {
                return NotFound();
            }

            var catalogNodeRelation = relationDto.CatalogNodeRelation.FirstOrDefault(x => x.ChildNodeId == child.CatalogNodeId && x.ParentNodeId == node.CatalogNodeId && x.CatalogId == node.CatalogId);
            if (catalogNodeRelation == null)
            {
                return NotFound();
            }

            // The response model is built before the row is deleted, while its data can still be
            // read.
            var relation = _nodeRelationModelFactory.GetNodeRelation(node, child, catalogNodeRelation);
            try
            {
                // Delete only marks the row in the DTO; nothing changes in storage until the DTO
                // is saved on the next line.
                catalogNodeRelation.Delete();
                _catalogSystem.SaveCatalogRelationDto(relationDto);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }
            return Ok(relation);
        }
    }
}
