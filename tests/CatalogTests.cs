/*
 * Exercises the commerce catalog REST endpoints of the running site through SiteFixture: catalogs,
 * nodes, entries, paging and meta field values. CatalogApi wraps each request in Call, which sends
 * the method, path and JSON body with the fixture's token, asserts the expected status and parses
 * the body, so a failing step reports its method, path, status and response text. Each
 * CatalogTests instance makes an eight-character id and creates its own catalog in the
 * constructor, so tests in the shared "site" collection keep apart by code. Several tests read an
 * item, PUT it back unchanged and compare the JSON text, checking that reads and writes
 * round-trip.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static System.Net.HttpStatusCode;

namespace EPiServer.Integration.Tests
{
    // Calls of the catalog jobs, shared with RelationTests: each asserts the status and returns the body.
    internal static class CatalogApi
    {
        public static JToken Call(this SiteFixture site, HttpStatusCode expected, string method, string path, object body = null)
        {
            var response = site.Send(new HttpMethod(method), SiteFixture.Https + "commerce/" + path, site.Token, body == null ? null : JsonConvert.SerializeObject(body));
            var text = response.Content.ReadAsStringAsync().Result;
            // Assert.True with a message, rather than Assert.Equal, so a failure shows the
            // response body as well as the status.
            Assert.True(expected == response.StatusCode, method + " " + path + ": " + response.StatusCode + " " + text);
            // An empty body gives null instead of a parse error, so calls expecting NoContent can
            // drop the result.
            return text.Length > 0 ? JToken.Parse(text) : null;
        }

        /// <summary>
        /// Every catalog gets English as default and Swedish as a second language; the tests on sv
        /// routes and the two-language meta field values rely on this.
        /// </summary>
        public static void Catalog(this SiteFixture site, string name) => site.Call(Created, "POST", "catalogs", new { Name = name, IsActive = true, DefaultLanguage = "en",
            Owner = "o", Languages = new[] { new { LanguageCode = "en", UriSegment = "en" }, new { LanguageCode = "sv", UriSegment = "sv" } } });

        /// <summary>
        /// A null parent makes a top-level node of the catalog.
        /// </summary>
        public static void Node(this SiteFixture site, string code, string catalog, string parent = null) => site.Call(Created, "POST", "nodes",
            new { Code = code, Name = "Node " + code, Catalog = catalog, MetaClass = "CategoryNode", ParentNodeCode = parent, IsActive = true });

        /// <summary>
        /// With no name given the entry is named after its code.
        /// </summary>
        public static void Entry(this SiteFixture site, string code, string catalog, string name = null) => site.Call(Created, "POST", "entries",
            new { Code = code, Name = name ?? code, Catalog = catalog, MetaClass = "ProductEntry", EntryType = "Product", IsActive = true });

        public static JToken Get(this SiteFixture site, string path) => site.Call(OK, "GET", path);

        // The "language=value" pairs of a meta field.
        public static string Values(this JToken item, string field) => string.Join(",", item["MetaFields"].First(f => (string)f["Name"] == field)["Data"].Select(d => d["Language"] + "=" + d["Value"]));

        /// <summary>
        /// Reads one string field from each element of a JSON array, Code unless another is named;
        /// an element without the field gives null.
        /// </summary>
        public static string[] Codes(this JToken list, string field = "Code") => list.Select(x => (string)x[field]).ToArray();

        /// <summary>
        /// Builds a meta field body from "language=value" strings, e.g. Data("Theme", "en=Dark")
        /// gives Name Theme with one Data item of Language en and Value Dark.
        /// </summary>
        public static object Data(string field, params string[] languageValues) => new { Name = field,
            Data = languageValues.Select(x => x.Split('=')).Select(x => new { Language = x[0], Value = x[1] }) };
    }

    [Collection("site")]
    public class CatalogTests
    {
        private readonly SiteFixture _site;
        /// <summary>
        /// First eight hex digits of a new GUID, appended to every code and name the test creates.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);
        private readonly string _cat;

        public CatalogTests(SiteFixture site)
        {
            _site = site;
            _cat = "Cat" + _id;
            // Runs before every test, since xunit makes a new instance per test, so every test
            // starts with a catalog of its own.
            _site.Catalog(_cat);
        }

        [Fact]
        public void Catalogs_CreateReadUpdateDelete()
        {
            // The lower-cased code still finds the catalog, so lookup by name ignores case.
            var catalog = _site.Get("catalogs/" + _cat.ToLowerInvariant());
            // Each language row names its catalog; the two rows come from CatalogApi.Catalog.
            Assert.Equal("en:" + _cat + ",sv:" + _cat, string.Join(",", catalog["Languages"].Select(l => l["LanguageCode"] + ":" + l["Catalog"])));
            Assert.Contains(_cat, _site.Get("catalogs").Codes("Name"));
            // A PUT of the unchanged GET result must leave the catalog identical when read again.
            _site.Call(NoContent, "PUT", "catalogs/" + _cat, catalog);
            Assert.Equal(catalog.ToString(), _site.Get("catalogs/" + _cat).ToString());

            // The body lists only de, yet the read gives en,sv,de: existing languages are kept and
            // new ones added, while Owner is replaced.
            _site.Call(NoContent, "PUT", "catalogs/" + _cat, new { Name = _cat, Owner = "p", Languages = new[] { new { LanguageCode = "de" } } });
            catalog = _site.Get("catalogs/" + _cat);
            Assert.Equal("p en,sv,de", catalog["Owner"] + " " + string.Join(",", catalog["Languages"].Codes("LanguageCode")));
            // DELETE answers 200 with the removed catalog in the body, after which GET is 404.
            Assert.Equal(_cat, (string)_site.Call(OK, "DELETE", "catalogs/" + _cat)["Name"]);
            _site.Call(NotFound, "GET", "catalogs/" + _cat);
        }

        [Fact]
        public void Nodes_CreateReadUpdateDelete()
        {
            string top = "N" + _id, sub = "S" + _id;
            // The top node is created first so the child below can name it as its parent.
            _site.Call(Created, "POST", "nodes", new { Code = top, Name = "Top", Catalog = _cat, MetaClass = "CategoryNode", SortOrder = 3,
                SeoInfo = new[] { new { LanguageCode = "en", Uri = top, Title = "T" } },
                MetaFields = new[] { CatalogApi.Data("DisplayName", "en=Top", "sv=Topp"), CatalogApi.Data("Theme", "en=Dark") } });
            _site.Node(sub, _cat, top);

            var node = _site.Get("nodes/" + top);
            // Theme, given only in en, reads back as en=Dark,sv=Dark: a value in one language is
            // reported for the catalog's other language, while DisplayName keeps its two own
            // values.
            Assert.Equal("T en=Top,sv=Topp en=Dark,sv=Dark", node["SeoInfo"][0]["Title"] + " " + node.Values("DisplayName") + " " + node.Values("Theme"));
            // Children are given as links under the /episerverapi/commerce base path.
            Assert.Equal("/episerverapi/commerce/nodes/" + sub, (string)node["Children"].Single()["Href"]);
            Assert.Equal(top, (string)_site.Get("nodes/" + sub)["ParentNodeCode"]);
            // The catalog's node list holds only top-level nodes, so sub is absent.
            Assert.Equal(new[] { top }, _site.Get("catalog/" + _cat + "/nodes").Codes());
            // The sv route narrows the meta data to Swedish values only.
            Assert.Equal("sv=Topp", _site.Get("catalog/" + _cat + "/sv/nodes")[0].Values("DisplayName"));
            _site.Call(NoContent, "PUT", "nodes/" + top, node);
            Assert.Equal(node.ToString(), _site.Get("nodes/" + top).ToString());
            // A PUT to a code that does not exist is 404, not an insert.
            _site.Call(NotFound, "PUT", "nodes/X" + _id, node);
            // A node in a catalog that does not exist fails with 500, and the GET after it shows
            // nothing was stored.
            _site.Call(InternalServerError, "POST", "nodes", new { Code = "X" + _id, Catalog = "No" + _id, MetaClass = "CategoryNode" });
            _site.Call(NotFound, "GET", "nodes/X" + _id);

            // Deleting top answers with its code and, as the next two calls check, removes the
            // child sub as well.
            Assert.Equal(top, (string)_site.Call(OK, "DELETE", "nodes/" + top)["Code"]);
            _site.Call(NotFound, "GET", "nodes/" + top);
            _site.Call(NotFound, "GET", "nodes/" + sub);
        }

        [Fact]
        public void Entries_VariationCreateReadUpdateDelete()
        {
            var code = "V" + _id;
            // An SEO row of the entry's own application is found again when the entry is saved back.
            _site.Call(Created, "POST", "entries", new { Code = code, Name = "Var", Catalog = _cat, MetaClass = "VariantEntry", EntryType = "Variation", InventoryStatus = "Enabled",
                ApplicationId = Guid.NewGuid(), SeoInfo = new[] { new { LanguageCode = "en", Uri = code } },
                Variation = new { MinQuantity = 1, MaxQuantity = 10, Weight = 2.5, TaxCategory = "reduced rate" }, MetaFields = new[] { CatalogApi.Data("PackSize", "en=6") } });
            var entry = _site.Get("entries/" + code);
            // Quantities come back as decimals (1.0, 10.0) and the tax category as "Reduced Rate",
            // though it was sent as "reduced rate".
            Assert.Equal("{\"MinQuantity\":1.0,\"MaxQuantity\":10.0,\"Weight\":2.5,\"TaxCategory\":\"Reduced Rate\"}", entry["Variation"].ToString(Formatting.None));
            // PackSize, given only in en, is reported for sv too.
            Assert.Equal("Enabled en=6,sv=6", entry["InventoryStatus"] + " " + entry.Values("PackSize"));
            _site.Call(NoContent, "PUT", "entries/" + code, entry);
            Assert.Equal(entry.ToString(), _site.Get("entries/" + code).ToString());
            // The read JToken is edited in place and sent back, so only TaxCategory differs from
            // the stored entry.
            entry["Variation"]["TaxCategory"] = "Shipping";
            _site.Call(NoContent, "PUT", "entries/" + code, entry);
            // The en/ route prefix reads the same entry.
            Assert.Equal("Shipping", (string)_site.Get("en/entries/" + code)["Variation"]["TaxCategory"]);
            _site.Call(NotFound, "PUT", "entries/X" + _id, entry);
            // Without a Name the POST fails with 500 and, as the next GET checks, nothing is
            // created.
            _site.Call(InternalServerError, "POST", "entries", new { Code = "X" + _id, Catalog = _cat, MetaClass = "VariantEntry", EntryType = "Variation" });
            _site.Call(NotFound, "GET", "entries/X" + _id);

            Assert.Equal(code, (string)_site.Call(OK, "DELETE", "entries/" + code)["Code"]);
            _site.Call(NotFound, "GET", "entries/" + code);
        }

        [Fact]
        public void EntryPages_CountFromOneAndUpsertByCode()
        {
            // Page 1 of size 1 is enough to read TotalCount; the three new codes add 3, while the
            // fourth call reuses code P3 and adds none, e.g. 10 before gives 13.
            var total = (int)_site.Get("entries/1/1")["TotalCount"] + 3;
            foreach (var i in new[] { 1, 2, 3 })
            {
                _site.Entry("P" + i + _id, _cat);
            }
            // Same code as before: the POST updates the existing entry's name instead of adding an
            // entry.
            _site.Entry("P3" + _id, _cat, "Renamed");
            // With no page given, the list holds at most 20 entries.
            Assert.Equal(Math.Min(total, 20), _site.Get("entries")["EntryList"].Count());
            // Route entries/{page}/{size} counts pages from one, so with size 2 the last page is
            // (total+1)/2, e.g. total 13 gives page 7 holding only the 13th entry, expected to be
            // the renamed P3.
            var last = _site.Get("sv/entries/" + (total + 1) / 2 + "/2");
            Assert.Equal(total + " " + (total + 1) / 2 + " Renamed", last["TotalCount"] + " " + last["TotalPages"] + " " + last["EntryList"].Last()["Name"]);
            // A page past the end gives an empty list and TotalPages 0, not an error status.
            var beyond = _site.Get("entries/" + (total + 2) + "/1");
            Assert.Equal("0 0", beyond["EntryList"].Count() + " " + beyond["TotalPages"]);
        }

        [Fact]
        public void MetaFields_KeepValuesByDataTypeAndLanguage()
        {
            var code = "M" + _id;
            _site.Call(Created, "POST", "entries", new { Code = code, Name = code, Catalog = _cat, MetaClass = "ProductEntry", EntryType = "Product",
                MetaFields = new[] { CatalogApi.Data("DisplayName", "en=One", "sv=Ett"), CatalogApi.Data("Description", "sv=Svensk"), CatalogApi.Data("Brand", "en=B" + _id),
                    CatalogApi.Data("Tags", "en=eco", "en=Sale"), CatalogApi.Data("Rating", "en=4.5", "sv=1"), CatalogApi.Data("LaunchDate", "en=2024-03-01T10:00:00"),
                    CatalogApi.Data("Specifications", "en=color;red", "en=size;XL", "en=bad") } });
            var entry = _site.Get("entries/" + code);
            // Expected per field: Description, given only in sv, leaves en empty; Brand, Rating
            // and Specifications copy their en value to sv, so Rating's own sv=1 is dropped; Tags
            // become title-cased (eco to Eco) and are copied to sv; the Specifications item "bad",
            // lacking a ';', is dropped.
            Assert.Equal("en=One,sv=Ett|en=,sv=Svensk|en=B" + _id + ",sv=B" + _id + "|en=Eco,en=Sale,sv=Eco,sv=Sale|en=4.5,sv=4.5|en=color;red,en=size;XL,sv=color;red,sv=size;XL",
                string.Join("|", new[] { "DisplayName", "Description", "Brand", "Tags", "Rating", "Specifications" }.Select(entry.Values)));
            // Substring(3) skips "en=" of the first pair; the value is parsed as a DateTime and
            // not compared as text, so its formatting does not matter.
            Assert.Equal(new DateTime(2024, 3, 1, 10, 0, 0), DateTime.Parse(entry.Values("LaunchDate").Split(',')[0].Substring(3)));
            // The sv route returns only the Swedish DisplayName.
            Assert.Equal("sv=Ett", _site.Get("sv/entries/" + code).Values("DisplayName"));
        }
    }
}
