using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Description;
using EPiServer.Integration.Configuration;
using EPiServer.Integration.Models.Catalog;
using EPiServer.Integration.Construction;
using EPiServer.Integration.Util;
using Mediachase.Commerce.Catalog;
using Mediachase.Commerce.Catalog.Dto;
using Mediachase.Commerce.Catalog.Managers;
using Mediachase.Commerce.Catalog.Objects;
using EPiServer.Integration.Persistence;

namespace EPiServer.Integration.Controllers
{
    /// <summary>
    /// Provides WebAPI to the basic CRUD on the Episerver Catalog Node
    /// </summary>
    [RoutePrefix("episerverapi/commerce")]
    [RequireHttps]
    [Authorize]
    public class NodeController : ApiController
    {
        /// <summary>
        /// One logger instance is shared by every controller instance and request, since Web API
        /// builds a new controller for each request.
        /// </summary>
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(NodeController));

        private readonly ICatalogSystem _catalogSystem;
        private readonly NodeModelCommitter _nodeModelCommitter;
        private readonly NodeModelFactory _nodeModelFactory;
        private readonly CatalogNodeResponseGroup _fullResponseGroup;

        public NodeController(ICatalogSystem catalogSystem)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(NodeController).AssemblyQualifiedName));

            _catalogSystem = catalogSystem;
            // The factory and the committer are built per controller instance from the same
            // catalog system passed in by the caller.
            _nodeModelFactory = new NodeModelFactory(CatalogContext.MetaDataContext, _catalogSystem);
            _nodeModelCommitter = new NodeModelCommitter(CatalogContext.MetaDataContext, _catalogSystem);

            // A full response group is used for every node lookup so that the node handed to the
            // factory or the delete call carries all of its data.
            _fullResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.CatalogNodeFull);
        }

        /// <summary>
        /// Returns a list Nodes in current catalog.
        /// </summary>
        /// <param name="catalogName">The catalog name to retrieve the nodes from.</param>
        [Route("catalog/{catalogName}/nodes", Name = "GetCatalogNodes"), AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(List<Node>))]
        public virtual IHttpActionResult GetCatalogNodes(string catalogName)
        {
            _logger.LogGet(MethodBase.GetCurrentMethod().Name, Request, catalogName);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogDto = _catalogSystem.GetCatalogDto();
            // Catalog names are matched ignoring case with invariant culture, so "Shoes" and
            // "shoes" find the same catalog; the first match wins if several rows differ only by
            // case.
            var catalogRow = catalogDto.Catalog.FirstOrDefault(x => x.Name.Equals(catalogName,
                StringComparison.InvariantCultureIgnoreCase));

            if (catalogRow == null)
            {
                return NotFound();
            }

            // An empty language code is passed when no language is given in the route.
            return Ok(_nodeModelFactory.GetCatalogNodes(catalogRow.CatalogId, string.Empty));
        }

        /// <summary>
        /// Returns a list Nodes in current catalog.
        /// </summary>
        /// <param name="catalogName">The catalog name to retrieve the nodes from.</param>
        /// <param name="languageCode">The language code of the node. E.g. en, sv-SE</param>
        [Route("catalog/{catalogName}/{languageCode}/nodes", Name = "GetCatalogNodesByLanguage"), AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(List<Node>))]
        public virtual IHttpActionResult GetCatalogNodesByLanguage(string languageCode, string catalogName)
        {
            _logger.LogGet(MethodBase.GetCurrentMethod().Name, Request, languageCode, catalogName);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogDto = _catalogSystem.GetCatalogDto();
            var catalogRow = catalogDto.Catalog.FirstOrDefault(x => x.Name.Equals(catalogName,
                StringComparison.InvariantCultureIgnoreCase));

            if (catalogRow == null)
            {
                return NotFound();
            }

            return Ok(_nodeModelFactory.GetCatalogNodes(catalogRow.CatalogId, languageCode));
        }

        /// <summary>
        /// Returns database representation node.
        /// </summary>
        /// <param name="code">The code of the node. It is mandatory only when getting from the episerver system.
        /// </param>
        [Route("nodes/{code}", Name = "GetCatalogNode"), AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(Node))]
        public virtual IHttpActionResult GetCatalogNode(string code)
        {
            _logger.LogGet(MethodBase.GetCurrentMethod().Name, Request, code);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // A null result means no node has this code, which is reported as 404 rather than as
            // an error.
            var catalogNode = _catalogSystem.GetCatalogNode(code, _fullResponseGroup);

            if (catalogNode == null)
            {
                return NotFound();
            }

            // The node is shaped without a language, in the same way as the list call.
            return Ok(_nodeModelFactory.CreateNodeModel(catalogNode, string.Empty));
        }

        /// <summary>
        /// Returns database representation node.
        /// </summary>
        /// <param name="code">The code of the node. It is mandatory only when getting from the episerver system.
        /// </param>
        [Route("{languageCode}/nodes/{code}", Name = "GetCatalogNodeByLanguage"), AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(Node))]
        public virtual IHttpActionResult GetCatalogNodeByLanguage(string languageCode, string code)
        {
            _logger.LogGet(MethodBase.GetCurrentMethod().Name, Request, languageCode, code);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogNode = _catalogSystem.GetCatalogNode(code, _fullResponseGroup);

            if (catalogNode == null)
            {
                return NotFound();
            }

            return Ok(_nodeModelFactory.CreateNodeModel(catalogNode, languageCode));
        }

        /// <summary>
        /// Creates new node in the episerver system.
        /// </summary>
        /// <param name="catalogNode">The node representation to create the node from.
        /// When using JSON, only property value pairs named AttributesList will be accepted
        /// as returned from GET operations with the same name.
        /// </param>
        [Route("nodes", Name = "CreateCatalogNode"), AcceptVerbs("POST")]
        [HttpPost]
        public virtual IHttpActionResult PostCatalogEntry([FromBody] Node catalogNode)
        {
            // The method is logged as "PostCatalogNodes" and not by its own name, so log searches
            // must use that text.
            _logger.LogPost("PostCatalogNodes", Request);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            try
            {
                // Any exception from saving, including one caused by a malformed body, is returned
                // as a 500 with the exception attached.
                _nodeModelCommitter.SaveCatalogNodeDto(catalogNode, RequestContext.Principal);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            // The location header points at the single-node GET route, using the code taken from
            // the posted body.
            return CreatedAtRoute("GetCatalogNode", new { code = catalogNode.Code }, catalogNode);
        }

        /// <summary>
        /// Updates the node in the episerver catalog.
        /// </summary>
        /// <param name="code">The code of the node to update.</param>
        /// <param name="catalogNode">The node representation to update the node.
        /// </param>
        [Route("nodes/{code}", Name = "UpdateCatalogNode"), AcceptVerbs("PUT")]
        [HttpPut]
        public virtual IHttpActionResult PutCatalogNode(string code, [FromBody] Node catalogNode)
        {
            _logger.LogPut(MethodBase.GetCurrentMethod().Name, Request, code);
            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // This lookup only decides between 404 and saving; the save itself works from the
            // request body under the code of the route.
            var catalogNodeToUpdate = _catalogSystem.GetCatalogNode(code, _fullResponseGroup);

            if (catalogNodeToUpdate == null)
            {
                return NotFound();
            }

            try
            {
                catalogNode.Code = code;
                _nodeModelCommitter.SaveCatalogNodeDto(catalogNode, RequestContext.Principal);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Removes the node from the episerver system. All sub-nodes will be deleted as well.
        /// </summary>
        /// <param name="code">The code of the node to delete.
        /// </param>
        [Route("nodes/{code}", Name = "DeleteCatalogNode"), AcceptVerbs("DELETE")]
        [HttpDelete]
        public virtual IHttpActionResult DeleteCatalogNode(string code)
        {
            _logger.LogDelete(MethodBase.GetCurrentMethod().Name, Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            var catalogNode = _catalogSystem.GetCatalogNode(code, _fullResponseGroup);

            if (catalogNode == null)
            {
                return NotFound();
            }

            // The node model is built before the delete, because the node cannot be read once it
            // is gone, and it becomes the response body.
            var deletedNode = _nodeModelFactory.CreateNodeModel(catalogNode, string.Empty);

            try
            {
                // The delete goes by the numeric node id found by code, not by the code itself.
                _catalogSystem.DeleteCatalogNode(catalogNode.CatalogNodeId);
            }
            catch (Exception e)
            {
                return InternalServerError(e);
            }

            return Ok(deletedNode);
        }
    }
}
