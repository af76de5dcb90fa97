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
using ItemAsset = EPiServer.Integration.Models.Catalog.ItemAsset;
using ItemAssetObject = Mediachase.Commerce.Catalog.Objects.ItemAsset;

namespace EPiServer.Integration.Controllers
{
    [RequireHttps]
    [RoutePrefix("episerverapi/commerce")]
    [Authorize]
    public class ItemAssetController : ApiController
    {
        private static readonly ApiCallLogger _logger = new ApiCallLogger(typeof(ItemAssetController));

        private readonly ICatalogSystem _catalogSystem;
        private readonly CatalogEntryResponseGroup _entryResponseGroup;
        private readonly CatalogNodeResponseGroup _nodeResponseGroup;
        private readonly ItemAssetModelFactory _assetModelFactory;
        private readonly ItemAssetModelCommitter _assetModelCommitter;

        /// <summary>
        /// Constructs a new instance of <see cref="ItemAssetController"/>.
        /// </summary>
        /// <param name="catalogSystem">The underlying <see cref="ICatalogSystem"/> instance.</param>
        public ItemAssetController(ICatalogSystem catalogSystem)
        {
            _logger.Logger.Debug(string.Format("Constructing {0}.", typeof(ItemAssetController).AssemblyQualifiedName));
            _catalogSystem = catalogSystem;
            // Entries and nodes are read with asset data, which every lookup below filters on.
            _entryResponseGroup = new CatalogEntryResponseGroup(CatalogEntryResponseGroup.ResponseGroup.Assets);
            _nodeResponseGroup = new CatalogNodeResponseGroup(CatalogNodeResponseGroup.ResponseGroup.Assets);
            // The factory only maps objects to models, so it needs no catalog system.
            _assetModelFactory = new ItemAssetModelFactory();
            _assetModelCommitter = new ItemAssetModelCommitter(catalogSystem);
        }

        /// <summary>
        /// Returns the item assets for an existing catalog entry.
        /// </summary>
        /// <param name="code">The code of the entry.</param>
        /// <returns>A list of the entry's item assets.</returns>
        [AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(IEnumerable<ItemAsset>))]
        [Route("entries/{code}/assets", Name = RouteNamesV1.GetCatalogEntryItemAssets)]
        public virtual IHttpActionResult GetCatalogEntryItemAssets(string code)
        {
            _logger.LogGet(RouteNamesV1.GetCatalogEntryItemAssets, Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _entryResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            return Ok(_assetModelFactory.GetEntryAssets(entry));
        }

        /// <summary>
        /// Returns an item asset for an existing catalog entry.
        /// </summary>
        /// <param name="code">The code of the item the asset is related to.</param>
        /// <param name="assetKey">The URL to the asset.</param>
        /// <param name="assetType">The asset type.</param>
        /// <returns>An item asset.</returns>
        [AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(ItemAsset))]
        [Route("entries/{code}/assets/{assetKey}/{assetType}", Name = RouteNamesV1.GetCatalogEntryItemAsset)]
        public virtual IHttpActionResult GetCatalogEntryItemAsset(string code, string assetKey, string assetType)
        {
            _logger.LogGet(RouteNamesV1.GetCatalogEntryItemAsset, Request, code, assetKey, assetType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _entryResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            // An asset is identified by key and type together; both comparisons are ordinal and
            // case-sensitive. The key arrives as a route segment, so a URL-valued key must be
            // escaped by the caller.
            ItemAssetObject itemAssetObject = entry.Assets.FirstOrDefault(x => x.AssetKey == assetKey && x.AssetType == assetType);
            if (itemAssetObject == null)
            {
                return NotFound();
            }

           // The route code is passed in, so the returned model carries the code the caller used.
           ItemAsset itemAsset = _assetModelFactory.GetEntryAsset(code, itemAssetObject);

            return Ok(itemAsset);
        }

        /// <summary>
        /// Saves an item asset.
        /// </summary>
        /// <param name="code">The code of the entry the asset is related to.</param>
        /// <param name="asset">The item asset.</param>
        /// <returns>A response message with location header and additional status information.</returns>
        /// <response code="400">The request was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">The entry was not found.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("POST")]
        [HttpPost]
        [Route("entries/{code}/assets", Name = RouteNamesV1.PostCatalogEntryItemAsset)]
        public virtual IHttpActionResult PostCatalogEntryItemAsset(string code, [FromBody] ItemAsset asset)
        {
            _logger.LogPost(RouteNamesV1.PostCatalogEntryItemAsset, Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _entryResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            try
            {
                // Any exception from the save becomes a 500 carrying the exception, so nothing is
                // logged here beyond the earlier call log.
                _assetModelCommitter.SaveCatalogEntryItemAsset(entry, asset);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // The Location header is built from the body's key and type; it resolves only if they
            // match what was stored.
            return CreatedAtRoute(RouteNamesV1.GetCatalogEntryItemAsset, new { code, assetKey = asset.AssetKey, assetType = asset.AssetType }, asset);
        }

        /// <summary>
        /// Updates an item asset.
        /// </summary>
        /// <param name="code">The code of the item the asset is related to.</param>
        /// <param name="assetKey">The URL to the asset.</param>
        /// <param name="assetType">The asset type.</param>
        /// <param name="asset">The new <see cref="ItemAsset"/> object.</param>
        /// <returns>A response message with content indicating if the operation succeeded.</returns>
        /// <response code="400">The payload was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">Couldn't find item asset.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("PUT")]
        [HttpPut]
        [Route("entries/{code}/assets/{assetKey}/{assetType}", Name = RouteNamesV1.UpdateCatalogEntryItemAsset)]
        public virtual IHttpActionResult PutCatalogEntryItemAsset(string code, string assetKey, string assetType, [FromBody] ItemAsset asset)
        {
            // Logged with the method name rather than a RouteNamesV1 constant.
            _logger.LogPut("PutCatalogEntryItemAsset", Request, code, assetKey, assetType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            Entry entry = _catalogSystem.GetCatalogEntry(code, _entryResponseGroup);
            if (entry == null)
            {
                return NotFound();
            }

            // The existence check ensures PUT answers 404 for a missing asset instead of creating
            // it.
            ItemAssetObject itemAssetObject = entry.Assets.FirstOrDefault(x => x.AssetKey == assetKey && x.AssetType == assetType);
            if (itemAssetObject == null)
            {
                return NotFound();
            }

            try
            {
                // The save uses the body under the route's key and type, so the addressed asset is
                // the one written.
                asset.AssetKey = assetKey;
                asset.AssetType = assetType;
                _assetModelCommitter.SaveCatalogEntryItemAsset(entry, asset);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes an entry item asset.
        /// </summary>
        /// <param name="code">The code of the entry the asset is related to.</param>
        /// <param name="assetKey">The URL to the asset.</param>
        /// <param name="assetType">The asset type.</param>
        /// <returns>A response message with content indicating if the deletion succeeded.</returns>
        /// <response code="400">The request was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">Couldn't find item asset.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("DELETE")]
        [HttpDelete]
        [Route("entries/{code}/assets/{assetKey}/{assetType}", Name = RouteNamesV1.DeleteCatalogEntryItemAsset)]
        public virtual IHttpActionResult DeleteCatalogEntryItemAsset(string code, string assetKey, string assetType)
        {
            _logger.LogDelete(RouteNamesV1.DeleteCatalogEntryItemAsset, Request, code, assetKey, assetType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // The DTO is read so a single row can be deleted and saved back; the object model
            // returned by GetCatalogEntry has no save path here.
            CatalogEntryDto catalogEntryDto = _catalogSystem.GetCatalogEntryDto(code, _entryResponseGroup);
            // A lookup for an unknown code can return a DTO with no entry rows, so an empty table
            // also means 404.
            if (catalogEntryDto == null || catalogEntryDto.CatalogEntry.Count == 0)
            {
                return NotFound();
            }

            CatalogEntryDto.CatalogItemAssetRow itemAssetRow = catalogEntryDto.CatalogItemAsset.FirstOrDefault(x => x.AssetKey == assetKey && x.AssetType == assetType);
            if (itemAssetRow == null)
            {
                return NotFound();
            }

            // The entry is read a second time only to build the response model before the row is
            // deleted; it is not null-checked, because the row found above implies the entry
            // exists.
            Entry entry = _catalogSystem.GetCatalogEntry(code, _entryResponseGroup);
            ItemAssetObject itemAssetObject = entry.Assets.FirstOrDefault(x => x.AssetKey == assetKey && x.AssetType == assetType);
            // Built before the delete, so the response shows the asset as it was.
            ItemAsset asset = _assetModelFactory.GetEntryAsset(code, itemAssetObject);

            try
            {
                // Marks the row for deletion; SaveCatalogEntry writes that change.
                itemAssetRow.Delete();
                _catalogSystem.SaveCatalogEntry(catalogEntryDto);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(asset);
        }

        /// <summary>
        /// Returns the item assets for an existing node.
        /// </summary>
        /// <param name="code">The code of the node.</param>
        /// <returns>A list of the catalog node's item assets.</returns>
        [AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(IEnumerable<ItemAsset>))]
        [Route("nodes/{code}/assets", Name = RouteNamesV1.GetCatalogNodeItemAssets)]
        public virtual IHttpActionResult GetCatalogNodeItemAssets(string code)
        {
            _logger.LogGet(RouteNamesV1.GetCatalogNodeItemAssets, Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Nodes have their own code space and response group, so node and entry codes are
            // looked up separately.
            CatalogNode node = _catalogSystem.GetCatalogNode(code, _nodeResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            return Ok(_assetModelFactory.GetNodeAssets(node));
        }

        /// <summary>
        /// Returns an item asset for an existing node.
        /// </summary>
        /// <param name="code">The code of the node the asset is related to.</param>
        /// <param name="assetKey">The URL to the asset.</param>
        /// <param name="assetType">The asset type.</param>
        /// <returns>An item asset.</returns>
        [AcceptVerbs("GET")]
        [HttpGet]
        [ResponseType(typeof(ItemAsset))]
        [Route("nodes/{code}/assets/{assetKey}/{assetType}", Name = RouteNamesV1.GetCatalogNodeItemAsset)]
        public virtual IHttpActionResult GetCatalogNodeItemAsset(string code, string assetKey, string assetType)
        {
            _logger.LogGet(RouteNamesV1.GetCatalogNodeItemAsset, Request, code, assetKey, assetType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            CatalogNode node = _catalogSystem.GetCatalogNode(code, _nodeResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            // Same key-and-type identity as entry assets, matched with case-sensitive comparison.
            ItemAssetObject itemAssetObject = node.Assets.FirstOrDefault(x => x.AssetKey == assetKey && x.AssetType == assetType);
            if (itemAssetObject == null)
            {
                return NotFound();
            }

            ItemAsset itemAsset = _assetModelFactory.GetNodeAsset(code, itemAssetObject);

            return Ok(itemAsset);
        }

        /// <summary>
        /// Saves an item asset.
        /// </summary>
        /// <param name="code">The code of the node the asset is related to.</param>
        /// <param name="asset">The <see cref="ItemAsset"/>.</param>
        /// <returns>A response message with location header and additional status information.</returns>
        /// <response code="400">The request was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">Couldn't find node.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("POST")]
        [HttpPost]
        [Route("nodes/{code}/assets", Name = RouteNamesV1.PostCatalogNodeItemAsset)]
        public virtual IHttpActionResult PostCatalogNodeItemAsset(string code, [FromBody] ItemAsset asset)
        {
            _logger.LogPost(RouteNamesV1.PostCatalogNodeItemAsset, Request, code);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            CatalogNode node = _catalogSystem.GetCatalogNode(code, _nodeResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            try
            {
                // Again no duplicate check here; repeat POSTs leave the outcome to the committer.
                _assetModelCommitter.SaveCatalogNodeItemAsset(node, asset);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            // Location is built from the body's key and type, as for entries.
            return CreatedAtRoute(RouteNamesV1.GetCatalogNodeItemAsset, new { code, assetKey = asset.AssetKey, assetType = asset.AssetType }, asset);
        }

        /// <summary>
        /// Updates an item asset.
        /// </summary>
        /// <param name="code">The code of the node the asset is related to.</param>
        /// <param name="assetKey">The URL to the asset.</param>
        /// <param name="assetType">The asset type.</param>
        /// <param name="asset">The <see cref="ItemAsset"/>.</param>
        /// <returns>A response message with content indicating if the operation succeeded.</returns>
        /// <response code="400">The payload was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">Couldn't find node or item asset.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("PUT")]
        [HttpPut]
        [Route("nodes/{code}/assets/{assetKey}/{assetType}", Name = RouteNamesV1.UpdateCatalogNodeItemAsset)]
        public virtual IHttpActionResult PutCatalogNodeItemAsset(string code, string assetKey, string assetType, [FromBody] ItemAsset asset)
        {
            // Logged with the method name rather than a RouteNamesV1 constant.
            _logger.LogPut("PutCatalogNodeItemAsset", Request, code, assetKey, assetType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            CatalogNode node = _catalogSystem.GetCatalogNode(code, _nodeResponseGroup);
            if (node == null)
            {
                return NotFound();
            }

            // The existence check makes PUT answer 404 for a missing node asset.
            ItemAssetObject itemAssetObject = node.Assets.FirstOrDefault(x => x.AssetKey == assetKey && x.AssetType == assetType);
            if (itemAssetObject == null)
            {
                return NotFound();
            }

            try
            {
                // The route key and type name the asset that is written.
                asset.AssetKey = assetKey;
                asset.AssetType = assetType;
                _assetModelCommitter.SaveCatalogNodeItemAsset(node, asset);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return StatusCode(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Deletes a node's item asset.
        /// </summary>
        /// <param name="code">The code of the item the asset is related to.</param>
        /// <param name="assetKey">The URL to the asset.</param>
        /// <param name="assetType">The asset type.</param>
        /// <returns>A response message with content indicating if the deletion succeeded.</returns>
        /// <response code="400">The request was malformatted.</response>
        /// <response code="401">No valid authentication credentials were provided.</response>
        /// <response code="404">Couldn't find node or item asset.</response>
        /// <response code="500">A server error occurred.</response>
        [AcceptVerbs("DELETE")]
        [HttpDelete]
        [Route("nodes/{code}/assets/{assetKey}/{assetType}", Name = RouteNamesV1.DeleteCatalogNodeItemAsset)]
        public virtual IHttpActionResult DeleteCatalogNodeItemAsset(string code, string assetKey, string assetType)
        {
            _logger.LogDelete(RouteNamesV1.DeleteCatalogNodeItemAsset, Request, code, assetKey, assetType);

            if (!ModelState.IsValid)
            {
                return BadRequest(ModelState);
            }

            // Unlike the entry delete, only null is checked, so a DTO with an empty node table
            // falls through to the asset-row lookup, which then finds nothing and returns 404.
            CatalogNodeDto catalogNodeDto = _catalogSystem.GetCatalogNodeDto(code, _nodeResponseGroup);
            if (catalogNodeDto == null)
            {
                return NotFound();
            }

            CatalogNodeDto.CatalogItemAssetRow itemAssetRow = catalogNodeDto.CatalogItemAsset.FirstOrDefault(x => x.AssetKey == assetKey && x.AssetType == assetType);
            if (itemAssetRow == null)
            {
                return NotFound();
            }

            // The node is read again only to build the response model before deletion; it is not
            // null-checked, since the asset row found above implies it exists.
            CatalogNode node = _catalogSystem.GetCatalogNode(code, _nodeResponseGroup);
            ItemAssetObject itemAssetObject = node.Assets.FirstOrDefault(x => x.AssetKey == assetKey && x.AssetType == assetType);
            ItemAsset asset = _assetModelFactory.GetNodeAsset(code, itemAssetObject);

            try
            {
                // Marks the row; SaveCatalogNode writes the removal.
                itemAssetRow.Delete();
                _catalogSystem.SaveCatalogNode(catalogNodeDto);
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }

            return Ok(asset);
        }
    }
}
