using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EPiServer.Integration.Tests
{
    // The media import job (POST import/assets). xunit makes an instance per test, so each test has its own codes.
    [Collection("site")]
    public class MediaImportTests
    {
        /// <summary>
        /// Assembly-qualified name of the image type, used as the media type's content type and
        /// altered to build wrong variants.
        /// </summary>
        private const string ImageFile = "EPiServer.Core.ImageFile, Platform.Stubs";
        private readonly SiteFixture _site;
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);

        public MediaImportTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void FirstImport_CreatesMediaInFoldersAndLinksThemToEntryAndNode()
        {
            _site.CreateCatalog(_id);
            // One property value per element type: String, Int, Long (above the Int range), Bool
            // and Guid.
            var properties = "<Properties><Value><Name>Copyright</Name><String>ACME</String></Value><Value><Name>Width</Name><Int>640</Int></Value>"
                + "<Value><Name>Size</Name><Long>5000000000</Long></Value><Value><Name>IsPublic</Name><Bool>true</Bool></Value>"
                + "<Value><Name>SourceId</Name><Guid>0f8fad5b-d9cb-469f-a165-70867728950e</Guid></Value></Properties>";
            // Media a goes to folder M{id}; media b overrides it with M{id}/Banners, comes from a
            // file without extension in an archive subfolder, and gives its extension without the
            // dot.
            var xml = Document($"<ContentFolderUri>M{_id}</ContentFolderUri>" + ImageType("Copyright:String", "Width:Int", "Size:Long", "IsPublic:Bool", "SourceId:Guid"),
                Media("a", "<FileInArchive>a.png</FileInArchive>", $"<FileExtension>.png</FileExtension>{properties}{Links("Entries", "e", "<GroupName>main</GroupName><SortOrder>3</SortOrder>")}{Links("Nodes", "n")}")
                + Media("b", "<FileInArchive>pics/b</FileInArchive>", $"<ContentFolderUri>M{_id}/Banners</ContentFolderUri><FileExtension>jpg</FileExtension>{Links("Nodes", "n", "<GroupName>gallery</GroupName>")}"));

            // Both files named in FileInArchive are put in the zip.
            var result = Import(xml, "a.png", "pics/b");

            Assert.True(result.Item1, result.Item2.ToString());
            // The log is searched as JSON text, so quotes in its messages appear escaped.
            Assert.Contains($"Loaded content type \\\"{ImageFile}\\\" for media type \\\"Image\\\"", result.Item2.ToString());
            // Media a is linked to the entry with group main and order 3; the node gets both
            // media, one of them a.
            var entryAsset = Assert.Single(Assets("entries", "e"));
            Assert.Equal("episerver.core.imagefile", (string)entryAsset["AssetType"]);
            Assert.Equal("main", (string)entryAsset["GroupName"]);
            Assert.Equal(3, (int)entryAsset["SortOrder"]);
            var nodeAssets = Assets("nodes", "n");
            Assert.Equal(2, nodeAssets.Count);
            Assert.Contains(nodeAssets, a => (string)a["AssetKey"] == (string)entryAsset["AssetKey"]);
            Assert.Contains(nodeAssets, a => (string)a["GroupName"] == "gallery");
        }

        [Fact]
        public void SecondImport_UpdatesTheSameContentAndKeepsOneLinkPerMedia()
        {
            _site.CreateCatalog(_id);
            var links = Links("Entries", "e") + Links("Nodes", "n");
            // The first import creates media a, linked to both the entry and the node.
            Assert.True(Import(Document(ImageType("Copyright:String"), Media("a", "<FileInArchive>a.png</FileInArchive>", links)), "a.png").Item1);
            // Its AssetKey is kept to show the second import changes the same content.
            var key = (string)Assert.Single(Assets("entries", "e"))["AssetKey"];

            // Other values, another folder and a declared property the type lacks (a warning only).
            var result = Import(Document(ImageType("Copyright:String", "Missing:String"),
                Media("a", "<FileInArchive>a.png</FileInArchive>", $"<ContentFolderUri>M{_id}/Moved</ContentFolderUri>"
                    + "<Properties><Value><Name>Copyright</Name><String>Other</String></Value></Properties>"
                    + Links("Entries", "e", "<GroupName>other</GroupName><SortOrder>9</SortOrder>") + Links("Nodes", "n"))), "a.png");

            Assert.True(result.Item1, result.Item2.ToString());
            // The undeclared property only gives a warning, since the import still completes.
            Assert.Contains("Property \\\"Missing\\\" not found", result.Item2.ToString());
            var entryAsset = Assert.Single(Assets("entries", "e"));
            // Same key: the media found by its IntegrationId is updated in place although its
            // folder changed.
            Assert.Equal(key, (string)entryAsset["AssetKey"]);
            Assert.Equal("other", (string)entryAsset["GroupName"]);
            Assert.Equal(9, (int)entryAsset["SortOrder"]);
            // The node link is not doubled.
            Assert.Equal(key, (string)Assert.Single(Assets("nodes", "n"))["AssetKey"]);
        }

        [Theory]
        [InlineData("schema", "List of possible elements expected: 'IntegrationId'")]
        [InlineData("unknown media type name", "does not have an associated MediaType element")]
        [InlineData("missing archive file", "Blob content not found for path \\\"missing.png\\\"")]
        [InlineData("type not found", "Could not load type \\\"No.Such.Type, Platform.Stubs\\\"")]
        [InlineData("not media", "is not assignable to \\\"EPiServer.Core.MediaData\\\"")]
        [InlineData("property type", "is of type \\\"System.Int32\\\", expected \\\"System.String\\\"")]
        [InlineData("property value", "may not be set to a value of type \\\"System.String\\\"")]
        [InlineData("file extension", "Invalid file extension \\\"a.jpg\\\"")]
        [InlineData("duplicate type", "specified multiple times")]
        public void InvalidDocument_EndsWithErrorsAndImportsNothing(string fault, string expected)
        {
            _site.CreateCatalog(_id);
            // good is valid and linked to entry e; each case replaces or adds one faulty part, so
            // an empty asset list shows that even good was not imported.
            var good = Media("ok", "<FileInArchive>a.png</FileInArchive>", Links("Entries", "e"));
            var type = ImageType("Width:Int");
            // The default second item is valid; each case below overwrites the type or the media.
            var media = good + Media("bad", "<FileInArchive>a.png</FileInArchive>");
            switch (fault)
            {
                // A Media element without IntegrationId fails schema validation.
                case "schema": media = good + "<Media><Name>x</Name><BlobContent><None/></BlobContent></Media>"; break;
                // The group still names Image, which no media type now defines.
                case "unknown media type name": type = type.Replace("\"Image\"", "\"Other\""); break;
                case "missing archive file": media = good + Media("bad", "<FileInArchive>missing.png</FileInArchive>"); break;
                case "type not found": type = type.Replace(ImageFile, "No.Such.Type, Platform.Stubs"); break;
                // System.String loads but does not derive from MediaData.
                case "not media": type = type.Replace(ImageFile, "System.String"); break;
                // Width is declared String, but the image type's Width is Int.
                case "property type": type = ImageType("Width:String"); break;
                // None needs no archive file; the Width value is text while the media type
                // declares Int.
                case "property value": media = good + Media("bad", "<None/>", "<Properties><Value><Name>Width</Name><String>wide</String></Value></Properties>"); break;
                // A file name where only an extension is allowed.
                case "file extension": media = good + Media("bad", "<None/>", "<FileExtension>a.jpg</FileExtension>"); break;
                // The same media type declared twice.
                case "duplicate type": type += type; break;
            }

            // Only a.png is in the zip, so missing.png is the one file absent.
            var result = Import(Document(type, media), "a.png");

            Assert.False(result.Item1);
            Assert.Contains(expected, result.Item2.ToString());
            // Nothing was linked, so the failing document stopped the whole import.
            Assert.Empty(Assets("entries", "e"));
        }

        [Fact]
        public void BlobActions_ShareKeepClearOrPointAtBlobs()
        {
            _site.CreateCatalog(_id);
            // The first import creates media a, whose AssetKey is its content GUID.
            Assert.True(Import(Document(ImageType(), Media("a", "<FileInArchive>a.png</FileInArchive>", Links("Entries", "e"))), "a.png").Item1);
            // The AssetKey GUID written as a permanent link, ~/link/{32 hex digits}.aspx.
            var link = "~/link/" + Guid.Parse((string)Assert.Single(Assets("entries", "e"))["AssetKey"]).ToString("N") + ".aspx";
            var unknown = "~/link/" + Guid.NewGuid().ToString("N") + ".aspx";

            // One media per blob action: a unchanged, b pointing at the existing media's link, c
            // at an unknown link, d at a blob URI, e with none; no archive files are uploaded.
            var result = Import(Document(ImageType(), Media("a", "<Unchanged/>") + Media("b", $"<ContentUri>{link}</ContentUri>")
                + Media("c", $"<ContentUri>{unknown}</ContentUri>") + Media("d", "<BlobUri>epi.fx.blob://default/x/y.png</BlobUri>") + Media("e", "<None/>")));

            Assert.True(result.Item1, result.Item2.ToString());
            // The known link resolves without a log entry; only the unknown one is reported, as a
            // warning that does not stop the import.
            Assert.DoesNotContain(link, result.Item2.ToString());
            Assert.Contains($"No media content found at \\\"{unknown}\\\"", result.Item2.ToString());
            // A blob id that is no URI passes validation and stops the import.
            Assert.False(Import(Document(ImageType(), Media("f", "<BlobUri>not a uri</BlobUri>"))).Item1);
        }

        /// <summary>
        /// The assets of an entry or node, found by prefix plus the test id.
        /// </summary>
        private JArray Assets(string resource, string prefix)
        {
            return JArray.Parse(_site.Send(HttpMethod.Get, $"{SiteFixture.Https}commerce/{resource}/{prefix}{_id}/assets", _site.Token).Content.ReadAsStringAsync().Result);
        }

        // A media type "Image" of the stand-in image file, with properties given as "Name:Type".
        private static string ImageType(params string[] properties)
        {
            // E.g. ImageType("Width:Int") gives one ContentProperty with Name Width and Type Int;
            // with no arguments the type declares no properties.
            return $"<MediaType name=\"Image\"><ContentType>{ImageFile}</ContentType>"
                + string.Concat(properties.Select(p => $"<ContentProperty><Name>{p.Split(':')[0]}</Name><Type>{p.Split(':')[1]}</Type></ContentProperty>")) + "</MediaType>";
        }

        private static string Document(string head, string media)
        {
            // The head holds the media type definitions and an optional ContentFolderUri; all
            // media go into one MediaGroup bound to the type named Image.
            return $"<MediaImport>{head}<MediaGroup mediaTypeName=\"Image\">{media}</MediaGroup></MediaImport>";
        }

        private string Media(string id, string blob, string rest = "")
        {
            // blob is the inner element of BlobContent choosing the blob action; rest adds folder,
            // extension, properties or links.
            return $"<Media><IntegrationId>{_id}-{id}</IntegrationId><Name>{id}</Name><BlobContent>{blob}</BlobContent>{rest}</Media>";
        }

        private string Links(string kind, string prefix, string rest = "")
        {
            // Entries or Nodes gives CatalogEntries or CatalogNodes with one Association, by code.
            return $"<Catalog{kind}><Association><Code>{prefix}{_id}</Code>{rest}</Association></Catalog{kind}>";
        }

        // Uploads MediaImport.xml and the named files as a zip; waits for the task: whether it completed, and its log.
        private Tuple<bool, JArray> Import(string xml, params string[] files)
        {
            // Each file holds only a short text naming it; only its presence in the zip matters.
            var entries = files.ToDictionary(name => name, name => "data of " + name);
            // Set after the files, so it replaces a file of the same name.
            entries["MediaImport.xml"] = xml;
            var log = _site.RunTask("import/assets", SiteFixture.Zip(entries), "media.zip");
            // Success means the last stage is named Completed, a stricter check than the last
            // message being info.
            return Tuple.Create((string)log.Last()["StageName"] == "Completed", log);
        }
    }
}
