/*
 * Exercises the relation routes of the commerce API: node-to-node, entry-to-entry per relation
 * type, entry placement in nodes, named associations and item assets. It also checks that deleting
 * an entry or node removes every row pointing at it. The constructor runs before every test and
 * builds fresh items whose codes carry an eight-digit _id. Short wrappers pass the status each
 * call expects to the fixture's Call, so each step both acts and checks its status.
 */
using System;
using System.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static System.Net.HttpStatusCode;

namespace EPiServer.Integration.Tests
{
    // Each test works on its own catalog with top-level nodes N1..N3 and entries E1..E3.
    [Collection("site")]
    public class RelationTests
    {
        private readonly SiteFixture _site;
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public RelationTests(SiteFixture site)
        {
            _site = site;
            _site.Catalog("Cat" + _id);
            for (var i = 1; i <= 3; i++)
            {
                _site.Node(N(i), "Cat" + _id);
                _site.Entry(E(i), "Cat" + _id);
            }
        }

        /// <summary>
        /// For i = 2 and an _id of "1a2b3c4d" the code is "N21a2b3c4d"; E builds entry codes the
        /// same way.
        /// </summary>
        private string N(int i) => "N" + i + _id;

        private string E(int i) => "E" + i + _id;

        private JToken Get(string path) => _site.Get(path);

        /// <summary>
        /// Post, Delete and Missing each hand Call the status they expect; Delete passes on Call's
        /// result, which tests read as the removed row.
        /// </summary>
        private void Post(string path, object body) => _site.Call(Created, "POST", path, body);

        private JToken Delete(string path) => _site.Call(OK, "DELETE", path);

        private void Missing(string path) => _site.Call(NotFound, "GET", path);

        [Fact]
        public void NodeRelations_CreateReadUpdateDelete()
        {
            var path = "nodes/" + N(1) + "/noderelations";
            Post(path, new { ChildNodeCode = N(2), SortOrder = 5 });
            Post(path, new { ChildNodeCode = N(3), SortOrder = 6 });
            // A child that does not exist must be refused with InternalServerError, and the
            // listing below shows nothing was added.
            _site.Call(InternalServerError, "POST", path, new { ChildNodeCode = "X" + _id });
            Assert.Equal(new[] { N(2), N(3) }, Get(path).Codes("ChildNodeCode"));
            _site.Call(NoContent, "PUT", path + "/" + N(2), new { ChildNodeCode = N(2), SortOrder = 8 });
            Assert.Equal(8, (int)Get(path + "/" + N(2))["SortOrder"]);
            // The DELETE answers with the removed relation, which names N1 as its parent.
            Assert.Equal(N(1), (string)Delete(path + "/" + N(3))["ParentNodeCode"]);
            Missing("nodes/X" + _id + "/noderelations");
            Assert.Single(Get(path));
        }

        [Fact]
        public void EntryRelations_AreKeptPerRelationType()
        {
            var path = "entries/" + E(1) + "/entryrelations";
            Post(path, new { ChildEntryCode = E(2), RelationType = "ProductVariation", Quantity = 1, GroupName = "g", SortOrder = 1 });
            Post(path, new { ChildEntryCode = E(2), RelationType = "BundleEntry", Quantity = 2.5, GroupName = "b", SortOrder = 2 });
            Post(path, new { ChildEntryCode = E(3), RelationType = "PackageEntry", Quantity = 3 });
            _site.Call(InternalServerError, "POST", path, new { ChildEntryCode = "X" + _id, RelationType = "PackageEntry" });
            // Three rows although E2 appears twice, because relations are kept per child and
            // relation type.
            Assert.Equal(3, Get(path).Count());
            // E2 is listed only once here although it has two relations to E1.
            Assert.Equal(new[] { E(3), E(2) }, Get("entries/" + E(1))["ChildCatalogEntries"].Select(x => ((string)x["Href"]).Split('/').Last()));
            Assert.Equal("/episerverapi/commerce/entries/" + E(1), (string)Get("entries/" + E(2))["ParentCatalogEntry"]["Href"]);

            _site.Call(NoContent, "PUT", path + "/" + E(2) + "/BundleEntry", new { ChildEntryCode = E(2), RelationType = "BundleEntry", Quantity = 4, GroupName = "c", SortOrder = 7 });
            var bundle = Get(path + "/" + E(2) + "/BundleEntry");
            Assert.Equal("4 c 7", (decimal)bundle["Quantity"] + " " + bundle["GroupName"] + " " + bundle["SortOrder"]);
            // Updating the BundleEntry row left the ProductVariation row for the same child at its
            // original quantity of 1.
            Assert.Equal(1m, (decimal)Get(path + "/" + E(2) + "/ProductVariation")["Quantity"]);
            Delete(path + "/" + E(2) + "/ProductVariation");
            Missing(path + "/" + E(2) + "/ProductVariation");
            Assert.Equal(new[] { "BundleEntry", "PackageEntry" }, Get(path).Codes("RelationType"));
        }

        [Fact]
        public void NodeEntryRelations_PlaceEntriesInNodes()
        {
            var path = "entries/" + E(1) + "/nodeentryrelations";
            Post(path, new { NodeCode = N(1), SortOrder = 4 });
            Post(path, new { NodeCode = N(2), SortOrder = 1 });
            _site.Call(InternalServerError, "POST", path, new { NodeCode = "X" + _id });
            Assert.Equal(new[] { N(1), N(2) }, Get(path).Codes("NodeCode"));
            _site.Call(NoContent, "PUT", path + "/" + N(2), new { NodeCode = N(2), SortOrder = 9 });
            Assert.Equal(9, (int)Get(path + "/" + N(2))["SortOrder"]);
            // The route names the relation that is written, whatever node the body has.
            _site.Call(NoContent, "PUT", path + "/" + N(2), new { NodeCode = N(3), SortOrder = 7 });
            // N1 keeps its 4, and N2 carries the 7 from the body.
            Assert.Equal(new[] { N(1) + " 4", N(2) + " 7" }, Get(path).Select(x => x["NodeCode"] + " " + x["SortOrder"]));
            Assert.Equal(new[] { "Node " + N(1), "Node " + N(2) }, Get("entries/" + E(1))["Nodes"].Codes("Title"));
            Assert.Equal(E(1), (string)Get("nodes/" + N(1))["Entries"].Single()["Title"]);
            // The catalog lists only E2 and E3, the entries not placed in any node.
            Assert.Equal(new[] { E(2), E(3) }, Get("catalogs/Cat" + _id)["Entries"].Codes("Title"));

            Assert.Equal(E(1), (string)Delete(path + "/" + N(1))["EntryCode"]);
            Missing(path + "/" + N(1));
            Assert.False(Get("nodes/" + N(1))["Entries"].HasValues);
        }

        [Fact]
        public void Associations_LinkEntriesByType()
        {
            var path = "entries/" + E(1) + "/associations";
            // The unknown entry in this list must not fail the POST; the read below shows it was
            // dropped.
            Post(path, new { Name = "Accessories", Description = "a", SortOrder = 1, EntryAssociations = new[] {
                new { CatalogEntryCode = E(2), Type = "Optional", SortOrder = 2 }, new { CatalogEntryCode = E(3), Type = "Required", SortOrder = 1 },
                new { CatalogEntryCode = "X" + _id, Type = "Optional", SortOrder = 0 } } });
            Post(path, new { Name = "CrossSell", SortOrder = 0, EntryAssociations = new object[0] });
            // CrossSell, with SortOrder 0, is expected before Accessories with 1.
            Assert.Equal(new[] { "CrossSell", "Accessories" }, Get(path).Codes("Name"));
            // The lowercase route name still finds Accessories.
            Assert.Equal(new[] { E(3) + " Required", E(2) + " Optional" }, Get(path + "/accessories")["EntryAssociations"].Select(x => x["CatalogEntryCode"] + " " + x["Type"]));

            _site.Call(NoContent, "PUT", path + "/Accessories", new { Name = "Accessories", Description = "b", EntryAssociations = new[] { new { CatalogEntryCode = E(2), Type = "Required", SortOrder = 0 } } });
            var accessories = Get(path + "/Accessories");
            Assert.Equal("b", (string)accessories["Description"]);
            // The PUT changed E2 to Required and kept E3, which its body did not mention, so links
            // are updated, not replaced as a set.
            Assert.Equal(new[] { E(2) + " Required", E(3) + " Required" }, accessories["EntryAssociations"].Select(x => x["CatalogEntryCode"] + " " + x["Type"]));
            // The route names the association that is written, whatever name the body has.
            _site.Call(NoContent, "PUT", path + "/accessories", new { Name = "Other", Description = "c", EntryAssociations = new object[0] });
            Assert.Equal("c", (string)Get(path + "/Accessories")["Description"]);
            Missing(path + "/Other");
            Assert.Equal("CrossSell", (string)Delete(path + "/CrossSell")["Name"]);
            Missing(path + "/CrossSell");
            Missing("entries/X" + _id + "/associations");
            Assert.Equal(new[] { "Accessories" }, Get("entries/" + E(1))["Associations"].Codes("Title"));
        }

        [Theory]
        [InlineData("entries", "CatalogEntryCode")]
        [InlineData("nodes", "CatalogNodeCode")]
        public void ItemAssets_CreateReadUpdateDelete(string owner, string codeField)
        {
            // For owner "entries" and an _id of "1a2b3c4d" the path is
            // "entries/E11a2b3c4d/assets".
            var path = owner + "/" + (owner == "nodes" ? N(1) : E(1)) + "/assets";
            Post(path, new { AssetKey = "img", AssetType = "image", GroupName = "main", SortOrder = 2 });
            // The same key with another type makes a second asset, so key and type together name
            // an asset.
            Post(path, new { AssetKey = "img", AssetType = "pdf", GroupName = "docs", SortOrder = 1 });
            Assert.Equal(new[] { "pdf", "image" }, Get(path).Codes("AssetType"));
            _site.Call(NoContent, "PUT", path + "/img/image", new { AssetKey = "img", AssetType = "image", GroupName = "alt", SortOrder = 3 });
            var image = Get(path + "/img/image");
            Assert.Equal("alt", (string)image["GroupName"]);
            // The second path segment is the owner's code, which the asset must carry in the
            // owner-specific field.
            Assert.Equal(path.Split('/')[1], (string)image[codeField]);
            Assert.Equal("pdf", (string)Delete(path + "/img/pdf")["AssetType"]);
            Missing(path + "/img/pdf");
            Missing(owner + "/X" + _id + "/assets");
            // Removing "/assets" gives the owner's own route, whose Assets list must hold one link
            // to the remaining image.
            Assert.Equal("/episerverapi/commerce/" + path + "/img/image", (string)Get(path.Replace("/assets", ""))["Assets"].Single()["Href"]);
        }

        [Fact]
        public void Deletes_RemoveRowsReferringToTheItem()
        {
            // E2 is made the child of E1 and the parent of E3, the target of association A and the
            // owner of B, and it gets a node placement and an asset before it is deleted.
            Post("entries/" + E(1) + "/entryrelations", new { ChildEntryCode = E(2), RelationType = "ProductVariation" });
            Post("entries/" + E(2) + "/entryrelations", new { ChildEntryCode = E(3), RelationType = "ProductVariation" });
            Post("entries/" + E(1) + "/associations", new { Name = "A", EntryAssociations = new[] { new { CatalogEntryCode = E(2), Type = "T" } } });
            Post("entries/" + E(2) + "/associations", new { Name = "B", EntryAssociations = new[] { new { CatalogEntryCode = E(3), Type = "T" } } });
            Post("entries/" + E(2) + "/nodeentryrelations", new { NodeCode = N(1) });
            Post("entries/" + E(2) + "/assets", new { AssetKey = "k", AssetType = "image" });
            Delete("entries/" + E(2));
            Assert.Empty(Get("entries/" + E(1) + "/entryrelations"));
            // E3 has no parent any more, because the E2-to-E3 relation went with E2.
            Assert.False(Get("entries/" + E(3))["ParentCatalogEntry"].HasValues);
            // Association A on E1 survives but loses its link to E2.
            Assert.Empty(Get("entries/" + E(1) + "/associations/A")["EntryAssociations"]);
            Assert.False(Get("nodes/" + N(1))["Entries"].HasValues);
            // E2 is created again under the same code to show that none of its old rows come back.
            _site.Entry(E(2), "Cat" + _id);
            foreach (var part in new[] { "entryrelations", "associations", "nodeentryrelations", "assets" })
            {
                Assert.Empty(Get("entries/" + E(2) + "/" + part));
            }

            _site.Node("S" + _id, "Cat" + _id, N(1));
            Post("nodes/" + N(2) + "/noderelations", new { ChildNodeCode = N(1) });
            Post("entries/" + E(1) + "/nodeentryrelations", new { NodeCode = N(1) });
            Post("nodes/" + N(1) + "/assets", new { AssetKey = "k", AssetType = "image" });
            Delete("nodes/" + N(1));
            // Node S must be gone once N1 is deleted.
            Missing("nodes/S" + _id);
            Assert.Empty(Get("nodes/" + N(2) + "/noderelations"));
            Assert.Empty(Get("entries/" + E(1) + "/nodeentryrelations"));
            // N1 is created again under its old code to show its old assets did not survive.
            _site.Node(N(1), "Cat" + _id);
            Assert.Empty(Get("nodes/" + N(1) + "/assets"));
        }
    }
}
