/*
 * Drives the import and export endpoints end to end through SiteFixture and checks what they leave
 * behind through the catalog REST reads. Uploads go through _site.RunTask, which returns the
 * task's JSON log; the tests judge the outcome by the last message's MessageType, 0 for info and 2
 * for an error. The round-trip test records a text snapshot of every related resource, then
 * exports, deletes and imports, and requires the same snapshot back. The private Get helper sends
 * authenticated GETs under the commerce path and, unlike CatalogApi.Call, asserts no status, so
 * tests check 404 and 500 themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using EPiServer.Integration.Models;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EPiServer.Integration.Tests
{
    /// <summary>
    /// Catalog export and import, asset link import, site export and CMS import, and the task status they report,
    /// through the running program. Each test uses its own codes.
    /// </summary>
    [Collection("site")]
    public class ImportExportTests
    {
        /// <summary>
        /// Date and active fields spliced into the JSON bodies of the sub node and the entry below.
        /// </summary>
        private const string Dates = "\"StartDate\":\"2020-01-01T00:00:00\",\"EndDate\":\"2099-01-01T00:00:00\",\"IsActive\":true";
        private readonly SiteFixture _site;
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public ImportExportTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void CatalogExportDeleteImport_GivesTheCatalogBack()
        {
            // The node n{id} and entry e{id} used below as parent, relation and association
            // targets are expected to come from this call along with catalog c{id}.
            _site.CreateCatalog(_id);
            // Adds each kind of catalog data the export must carry: a sub node, an entry with
            // two-language and multi-value meta fields and SEO, a node relation, a variation
            // relation, an association and an asset.
            _site.Post($"nodes", $"{{\"Code\":\"s{_id}\",\"Name\":\"sub\",\"Catalog\":\"c{_id}\",\"MetaClass\":\"CategoryNode\",\"ParentNodeCode\":\"n{_id}\",{Dates}}}");
            _site.Post($"entries", $"{{\"Code\":\"f{_id}\",\"Name\":\"f\",\"Catalog\":\"c{_id}\",\"MetaClass\":\"ProductEntry\",\"EntryType\":\"Product\",{Dates},"
                + "\"MetaFields\":[{\"Name\":\"DisplayName\",\"Type\":\"ShortString\",\"Data\":[{\"Language\":\"en\",\"Value\":\"Runner\"},{\"Language\":\"sv\",\"Value\":\"Löpare\"}]},"
                + $"{{\"Name\":\"Tags\",\"Type\":\"DictionaryMultiValue\",\"Data\":[{{\"Language\":\"en\",\"Value\":\"New\"}},{{\"Language\":\"en\",\"Value\":\"Eco\"}}]}}],\"SeoInfo\":[{{\"LanguageCode\":\"en\",\"Uri\":\"f{_id}.aspx\",\"Title\":\"F\"}}]}}");
            _site.Post($"entries/f{_id}/nodeentryrelations", $"{{\"NodeCode\":\"s{_id}\",\"EntryCode\":\"f{_id}\",\"SortOrder\":2}}");
            _site.Post($"entries/f{_id}/entryrelations", $"{{\"ParentEntryCode\":\"f{_id}\",\"ChildEntryCode\":\"e{_id}\",\"RelationType\":\"ProductVariation\",\"Quantity\":2,\"GroupName\":\"g\",\"SortOrder\":1}}");
            _site.Post($"entries/f{_id}/associations", $"{{\"Name\":\"Cross\",\"Description\":\"d\",\"SortOrder\":1,\"CatalogEntryCode\":\"f{_id}\",\"EntryAssociations\":[{{\"CatalogEntryCode\":\"e{_id}\",\"Type\":\"OPTIONAL\",\"SortOrder\":1}}]}}");
            _site.Post($"entries/f{_id}/assets", $"{{\"AssetKey\":\"k{_id}\",\"AssetType\":\"episerver.core.imagefile\",\"GroupName\":\"main\",\"SortOrder\":1,\"CatalogEntryCode\":\"f{_id}\"}}");
            // Taken before the export, to compare with the state after the import.
            var before = Snapshot();
            // The export response body is the zip itself, uploaded again below as c.zip.
            var zip = _site.Send(HttpMethod.Get, $"{SiteFixture.Https}commerce/export/catalog/c{_id}", _site.Token).Content.ReadAsByteArrayAsync().Result;
            // Deleting the catalog also removes its entries, so the import has to recreate them
            // and not merge into them.
            Assert.Equal(HttpStatusCode.OK, _site.Send(HttpMethod.Delete, $"{SiteFixture.Https}commerce/catalogs/c{_id}", _site.Token).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, Get($"entries/f{_id}").StatusCode);

            var log = _site.RunTask("import/catalog", zip, "c.zip");

            // The last log message is info, so the task ended without an error.
            Assert.Equal(BackgroundTaskMessageTypeInfo, (int)log.Last()["MessageType"]);
            // Every resource reads back exactly as before, including the Swedish entry view and
            // all relations.
            Assert.Equal(before, Snapshot());
            // The progress over the stages never goes back and ends complete.
            var progress = log.Where(m => (int)m["StageCount"] > 0).Select(m => m.ToObject<JobMessage>().GetOverallProgress()).ToList();
            // Messages with StageCount 0 are left out above; equality with the sorted copy checks
            // non-decreasing order.
            Assert.Equal(progress.OrderBy(p => p), progress);
            // Compared to six decimal places.
            Assert.Equal(1.0, progress.Last(), 6);
        }

        [Fact]
        public void AssetLinks_BecomeTheItemAssets()
        {
            _site.CreateCatalog(_id);
            // One entry with two assets and one node with one, all named by code.
            var xml = $"<AssetLinks><Entry Code=\"e{_id}\"><Asset Key=\"a{_id}\" Type=\"episerver.core.imagefile\" GroupName=\"gallery\" SortOrder=\"2\"/><Asset Key=\"b{_id}\" SortOrder=\"1\"/></Entry>"
                + $"<Node Code=\"n{_id}\"><Asset Key=\"c{_id}\" Type=\"episerver.core.documentfile\" GroupName=\"docs\"/></Node></AssetLinks>";

            Assert.Equal(BackgroundTaskMessageTypeInfo, (int)_site.RunTask("import/links", System.Text.Encoding.UTF8.GetBytes(xml), "links.xml").Last()["MessageType"]);

            var entry = JArray.Parse(Get($"entries/e{_id}/assets").Content.ReadAsStringAsync().Result);
            // Asset b had no type or group and gets episerver.core.imagefile and default; the list
            // is ordered by SortOrder, b (1) before a (2).
            Assert.Equal(new[] { $"b{_id}:episerver.core.imagefile:default:1", $"a{_id}:episerver.core.imagefile:gallery:2" },
                entry.Select(a => $"{a["AssetKey"]}:{a["AssetType"]}:{a["GroupName"]}:{a["SortOrder"]}"));
            // Single also checks the node has exactly one asset.
            Assert.Equal($"c{_id}:docs", JArray.Parse(Get($"nodes/n{_id}/assets").Content.ReadAsStringAsync().Result).Select(a => $"{a["AssetKey"]}:{a["GroupName"]}").Single());
        }

        [Fact]
        public void CmsImport_ThenSiteExport_HoldsTheContentAndImportsAgain()
        {
            var folder = Guid.NewGuid();
            var package = $"<Content><Item Type=\"EPiServer.Core.ContentFolder, Platform.Stubs\" ContentGuid=\"{folder}\" Name=\"d{_id}\"/>"
                + $"<Item Type=\"EPiServer.Core.ImageFile, Platform.Stubs\" ContentGuid=\"{Guid.NewGuid()}\" ParentGuid=\"{folder}\" Name=\"i{_id}\">"
                + "<Property Name=\"Copyright\">ACME</Property><Blob Extension=\".png\">aGVsbG8=</Blob></Item></Content>";
            Assert.Equal(BackgroundTaskMessageTypeInfo, (int)_site.RunTask("import/cms", System.Text.Encoding.UTF8.GetBytes(package), "p.xml").Last()["MessageType"]);

            // export/site runs no task: its response body is the package.
            var response = Get("export/site");
            var export = response.Content.ReadAsByteArrayAsync().Result;

            // The file name comes from the Content-Disposition header.
            Assert.EndsWith(".episerverdata", response.Content.Headers.ContentDisposition.FileName);
            // The export is XML with Item elements under the root, the same shape as the import
            // package above.
            var image = System.Xml.Linq.XDocument.Load(new MemoryStream(export)).Root.Elements("Item").Single(e => (string)e.Attribute("Name") == $"i{_id}");
            Assert.Equal(folder.ToString(), (string)image.Attribute("ParentGuid"));
            Assert.Equal("ACME", image.Elements("Property").Single(p => (string)p.Attribute("Name") == "Copyright").Value);
            // The blob text comes back exactly as imported.
            Assert.Equal("aGVsbG8=", image.Element("Blob").Value);
            // The export is fed back to import/cms and must succeed, so the export format is
            // importable.
            Assert.Equal(BackgroundTaskMessageTypeInfo, (int)_site.RunTask("import/cms", export, "site.episerverdata").Last()["MessageType"]);
        }

        [Fact]
        public void CatalogExportName_OutsideTheTempFolderIs400_UnknownCatalogIs500()
        {
            // The action also binds its name from the query string, where a path separator gets through.
            var outside = Get($"export/catalog/x?name=..%2F..%2F..%2F..%2F..%2F..%2Fc{_id}");
            // A name climbing out of the temp folder through encoded ../ segments is refused with
            // 400 and a message.
            Assert.Equal(HttpStatusCode.BadRequest, outside.StatusCode);
            Assert.Contains("Invalid catalog name", outside.Content.ReadAsStringAsync().Result);
            // A plain name of a catalog that does not exist gives 500 with a JSON message, since
            // there is nothing to export.
            var unknown = Get($"export/catalog/c{_id}");
            Assert.Equal(HttpStatusCode.InternalServerError, unknown.StatusCode);
            Assert.Equal("{\"Message\":\"Export File could not be created\"}", unknown.Content.ReadAsStringAsync().Result);
        }

        [Theory]
        [InlineData("import/catalog", "Catalog.xml is not a catalog")]
        [InlineData("import/links", "no asset links")]
        [InlineData("import/cms", "not a content package")]
        public void Uploads_NotMultipartIs415_WrongFileFailsTheTaskAndLoadsNothing(string route, string expected)
        {
            // A text/xml body instead of multipart form data is refused with 415 before any task
            // starts.
            var response = _site.Send(HttpMethod.Post, SiteFixture.Https + "commerce/" + route, _site.Token, content: new StringContent("<x/>", System.Text.Encoding.UTF8, "text/xml"));
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, response.StatusCode);
            Assert.Contains("Wrong Media Type", response.Content.ReadAsStringAsync().Result);

            // A zip whose Catalog.xml is no catalog, or an XML document of another kind.
            var wrong = route == "import/catalog" ? SiteFixture.Zip(new Dictionary<string, string> { { "Catalog.xml", $"<Other Name=\"c{_id}\"/>" } }) : System.Text.Encoding.UTF8.GetBytes($"<Other Code=\"c{_id}\"/>");
            // The upload itself is accepted; the task then fails on the content.
            var last = _site.RunTask(route, wrong, "f").Last();

            // MessageType 2 marks the error that ends the task, against 0 for info.
            Assert.Equal(2, (int)last["MessageType"]);
            Assert.Contains(expected, (string)last["Message"]);
            // The catalog code named in the wrong file was not created.
            Assert.Equal(HttpStatusCode.NotFound, Get($"catalogs/c{_id}").StatusCode);
        }

        [Fact]
        public void UnknownTask_StatusAndLogAre500()
        {
            // Both the status and the log read of a task id never started fail with 500.
            foreach (var part in new[] { "status", "log" })
            {
                var response = Get($"task/{Guid.NewGuid()}/{part}");
                Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
                Assert.Contains("Failed to obtain task manager data.", response.Content.ReadAsStringAsync().Result);
            }
        }

        /// <summary>
        /// MessageType of an info message in the task log; a last message of this type means
        /// success.
        /// </summary>
        private const int BackgroundTaskMessageTypeInfo = 0;

        /// <summary>
        /// One "resource body" line per route; no status is asserted, so an item that is missing
        /// shows as its error body and has to match too.
        /// </summary>
        private string Snapshot()
        {
            return string.Join("\n", new[] { $"catalogs/c{_id}", $"nodes/n{_id}", $"nodes/s{_id}", $"entries/e{_id}", $"entries/f{_id}", $"sv/entries/f{_id}",
                $"entries/f{_id}/associations", $"entries/f{_id}/entryrelations", $"entries/f{_id}/nodeentryrelations", $"entries/f{_id}/assets" }
                .Select(r => r + " " + Get(r).Content.ReadAsStringAsync().Result));
        }

        private HttpResponseMessage Get(string resource)
        {
            return _site.Send(HttpMethod.Get, SiteFixture.Https + "commerce/" + resource, _site.Token);
        }
    }
}
