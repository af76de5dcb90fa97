/*
 * Drives the price, warehouse and inventory routes of the commerce API end to end against the site
 * shared through the "site" collection fixture. xUnit builds a new instance for every test, so
 * each test gets a fresh _id and its own catalog. Every entry and warehouse code carries that _id,
 * so codes never collide across tests or runs. Call sends bodies with the fixture's bearer token
 * and returns status, parsed body and raw response. Price and Stock build bodies, and Same checks
 * what the site stored against what was sent.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;
using static System.Net.Http.HttpMethod;

namespace EPiServer.Integration.Tests
{
    [Collection("site")]
    public class PriceInventoryTests
    {
        private readonly SiteFixture _site;
        /// <summary>
        /// The first ten hex digits of a hyphen-free GUID, so codes such as "Cat" plus _id stay
        /// short yet differ per test instance.
        /// </summary>
        private readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 10);

        public PriceInventoryTests(SiteFixture site)
        {
            _site = site;
            // Every entry made by NewEntry names this catalog, so any status other than Created
            // fails the test here before its body runs.
            Assert.Equal(HttpStatusCode.Created, Call(Post, "catalogs", J("{Name:'Cat" + _id + "',StartDate:'2020-01-01T00:00:00',EndDate:'2030-01-01T00:00:00'," +
                "IsActive:true,DefaultCurrency:'USD',DefaultLanguage:'en',WeightBase:'kg',Languages:[{LanguageCode:'en'}]}")).Item1);
        }

        private static JObject J(string json) => JObject.Parse(json);

        /// <summary>
        /// Paths are relative to the commerce API root. An empty response body, as with NoContent,
        /// yields a null token instead of a parse error. The raw response is kept so tests can read
        /// headers such as Location.
        /// </summary>
        private Tuple<HttpStatusCode, JToken, HttpResponseMessage> Call(HttpMethod method, string path, JObject body = null)
        {
            var response = _site.Send(method, SiteFixture.Https + "commerce/" + path, _site.Token, body?.ToString());
            var text = response.Content.ReadAsStringAsync().Result;
            return Tuple.Create(response.StatusCode, text.Length > 0 ? JToken.Parse(text) : null, response);
        }

        /// <summary>
        /// The status code is dropped, so a failed GET shows up only as an unexpected body.
        /// </summary>
        private JToken Read(string path) => Call(Get, path).Item2;

        private string NewEntry(string suffix)
        {
            var code = "E" + suffix + _id;
            Assert.Equal(HttpStatusCode.Created, Call(Post, "entries", J("{Code:'" + code + "',Name:'" + code + "',Catalog:'Cat" + _id + "',MetaClass:'VariantEntry'," +
                "EntryType:'Variation',StartDate:'2020-01-01T00:00:00',EndDate:'2030-01-01T00:00:00',IsActive:true,InventoryStatus:'Enabled',Variation:{MaxQuantity:9}}")).Item1);
            return code;
        }

        private string NewWarehouse(string suffix)
        {
            var code = "W" + suffix + _id;
            Assert.Equal(HttpStatusCode.Created, Call(Post, "warehouses", J("{Code:'" + code + "',Name:'" + code + "',IsActive:true}")).Item1);
            return code;
        }

        /// <summary>
        /// A missing id is written as a JSON null PriceValueId. UnitPrice is spliced in as raw
        /// number text, so "12.5" arrives as a number and not a string. Quantity and validity stay
        /// fixed, so only the arguments vary between calls.
        /// </summary>
        private static JObject Price(string market, string currency, string unitPrice, string type, long? id = null) => J("{PriceValueId:" + (id?.ToString() ?? "null") +
            ",MarketId:'" + market + "',CurrencyCode:'" + currency + "',UnitPrice:" + unitPrice + ",MinQuantity:2.0,PriceTypeId:'" + type + "',PriceCode:'P" + market +
            "',ValidFrom:'2024-01-01T00:00:00',ValidUntil:'2026-01-01T00:00:00'}");

        private static JObject Stock(string entry, string warehouse, string inStock, string status = "Enabled") => J("{CatalogEntryCode:'" + entry +
            "',WarehouseCode:'" + warehouse + "',InventoryStatus:'" + status + "',AllowBackorder:true,AllowPreorder:false,BackorderAvailabilityDate:'2025-05-01T00:00:00'," +
            "PreorderAvailabilityDate:null,BackorderQuantity:4.0,InStockQuantity:" + inStock + ",PreorderQuantity:0.0,ReorderMinQuantity:1.0,ReservedQuantity:2.0}");

        /// <summary>
        /// Compares each sent property with the same name in the response, ignoring properties only
        /// the response has. PriceValueId is skipped because bodies built without an id carry null
        /// there, while the stored price has a real one.
        /// </summary>
        private static void Same(JObject sent, JToken got)
        {
            foreach (var property in sent.Properties().Where(p => p.Name != "PriceValueId"))
            {
                Assert.True(JToken.DeepEquals(property.Value, got[property.Name]), property.Name + ": " + got[property.Name]);
            }
        }

        [Fact]
        public void Prices_CreateListReadUpdateDelete()
        {
            var entry = NewEntry("P");
            var prices = "entries/" + entry + "/prices";
            var created = Call(Post, prices, Price("DEFAULT", "USD", "12.5", "AllCustomers"));
            Assert.Equal(HttpStatusCode.Created, created.Item1);
            // The new price's id is the last segment of the Location header; a location ending
            // "/prices/17" gives 17.
            var id = long.Parse(created.Item3.Headers.Location.Segments.Last());
            Call(Post, prices, Price("SE", "SEK", "99", "PriceGroup"));
            Assert.Equal(new[] { 12.5m, 99m }, Read(prices).Select(p => (decimal)p["UnitPrice"]));
            Same(Price("DEFAULT", "USD", "12.5", "AllCustomers"), Read(prices + "/" + id));

            var changed = Price("DEFAULT", "EUR", "8.25", "UserName", id);
            Assert.Equal(HttpStatusCode.NoContent, Call(Put, prices + "/" + id, changed).Item1);
            Same(changed, Read(prices + "/" + id));
            // The entry still has two prices, so the PUT replaced the price rather than adding
            // one.
            Assert.Equal(2, Read("entries/" + entry)["Prices"].Count());

            // Under another entry's code the price is not found, and stays as it is.
            var other = "entries/" + NewEntry("O") + "/prices/" + id;
            Assert.Equal(HttpStatusCode.NotFound, Call(Put, other, Price("DEFAULT", "USD", "1", "UserName", id)).Item1);
            Assert.Equal(HttpStatusCode.NotFound, Call(Delete, other).Item1);
            Same(changed, Read(prices + "/" + id));

            Assert.Equal(id, (long)Call(Delete, prices + "/" + id).Item2["PriceValueId"]);
            Assert.Equal(HttpStatusCode.NotFound, Call(Get, prices + "/" + id).Item1);
            Assert.Equal(HttpStatusCode.NotFound, Call(Get, "entries/No" + _id + "/prices").Item1);
            // A PUT to a deleted id is NotFound, so PUT never creates a price.
            Assert.Equal(HttpStatusCode.NotFound, Call(Put, prices + "/" + id, changed).Item1);
        }

        [Fact]
        public void Warehouses_CreateListReadUpdateDelete()
        {
            var north = J("{Code:'WN" + _id + "',Name:'North',IsActive:true,IsPrimary:true,IsFulfillmentCenter:true,IsPickupLocation:false,IsDeliveryLocation:true," +
                "FulfillmentPriorityOrder:1,SortOrder:2,FirstName:'Ann',Line1:'1 Road',City:'Oslo',CountryCode:'NOR',PostalCode:'0150',Email:'n@x.test'}");
            Assert.Equal(HttpStatusCode.Created, Call(Post, "warehouses", north).Item1);
            var south = NewWarehouse("S");
            // The site is shared, so the list may hold other tests' warehouses; hence Contains
            // rather than an exact match.
            var codes = Read("warehouses").Select(w => (string)w["Code"]).ToList();
            Assert.Contains("WN" + _id, codes);
            Assert.Contains(south, codes);
            Same(north, Read("warehouses/WN" + _id));

            north["City"] = "Bergen";
            north["IsPrimary"] = false;
            north["SortOrder"] = 9;
            Assert.Equal(HttpStatusCode.NoContent, Call(Put, "warehouses/WN" + _id, north).Item1);
            Same(north, Read("warehouses/WN" + _id));
            // The route names the warehouse that is written, whatever code the body has.
            var moved = (JObject)north.DeepClone();
            moved["Code"] = south;
            Assert.Equal(HttpStatusCode.NoContent, Call(Put, "warehouses/WN" + _id, moved).Item1);
            // NewWarehouse set the south warehouse's name to its code, so an unchanged name shows
            // the PUT left it alone.
            Assert.Equal(south, (string)Read("warehouses/" + south)["Name"]);

            // The deleted body must equal north, including its own Code, which also proves the PUT
            // above kept the route's code.
            Same(north, Call(Delete, "warehouses/WN" + _id).Item2);
            Assert.Equal(HttpStatusCode.NotFound, Call(Get, "warehouses/WN" + _id).Item1);
            Assert.Equal(HttpStatusCode.NotFound, Call(Put, "warehouses/WN" + _id, north).Item1);
        }

        [Fact]
        public void Inventories_CreateListReadUpdateDelete()
        {
            var entry = NewEntry("I");
            string north = NewWarehouse("N"), south = NewWarehouse("S"), stock = "entries/" + entry + "/inventories";
            var created = Call(Post, stock, Stock(entry, north, "10.0"));
            Assert.Equal(HttpStatusCode.Created, created.Item1);
            // Inventory is addressed by warehouse code under its entry, so the Location ends with
            // that code rather than a generated id.
            Assert.EndsWith("/inventories/" + north, created.Item3.Headers.Location.AbsolutePath);
            Call(Post, stock, Stock(entry, south, "3.0", "Ignored"));
            Assert.Equal(new[] { north, south }, Read(stock).Select(i => (string)i["WarehouseCode"]).OrderBy(c => c));
            Assert.Equal(2, Read("entries/" + entry)["WarehouseInventories"].Count());
            Same(Stock(entry, south, "3.0", "Ignored"), Read(stock + "/" + south));

            var changed = Stock(entry, north, "7.0", "Disabled");
            changed["AllowPreorder"] = true;
            // Json.NET makes the DateTime a date token, the same kind its parser makes from an ISO
            // date string in the response, so Same can compare the two.
            changed["PreorderAvailabilityDate"] = new DateTime(2025, 7, 1);
            Assert.Equal(HttpStatusCode.NoContent, Call(Put, stock + "/" + north, changed).Item1);
            Same(changed, Read(stock + "/" + north));

            Same(changed, Call(Delete, stock + "/" + north).Item2);
            // After the delete the site answers with a literal JSON null body, not NotFound; an
            // empty body would leave Item2 null and make this line throw.
            Assert.Equal(JTokenType.Null, Read(stock + "/" + north).Type);
            Assert.Equal(HttpStatusCode.NotFound, Call(Get, "entries/No" + _id + "/inventories").Item1);
            Assert.Equal(HttpStatusCode.NotFound, Call(Get, "entries/" + entry + "/inventories/No" + _id).Item1);
        }

        [Fact]
        public void Price_WithoutIdIsNew_WithIdReplaces_UnknownTypeIsAllCustomers()
        {
            var prices = "entries/" + NewEntry("R") + "/prices";
            var first = long.Parse(Call(Post, prices, Price("DEFAULT", "USD", "1", "PriceGroup")).Item3.Headers.Location.Segments.Last());
            var replaced = Call(Post, prices, Price("DEFAULT", "USD", "2", "NoSuchType", first));
            Assert.EndsWith("/prices/" + first, replaced.Item3.Headers.Location.AbsolutePath);
            // Single proves the POST with an id added nothing; the amount is the replacement's 2,
            // and the unknown type fell back to AllCustomers.
            Assert.Equal("2 AllCustomers", (decimal)Read(prices).Single()["UnitPrice"] + " " + Read(prices)[0]["PriceTypeId"]);
            // A PUT whose body has no id replaces the price the route names.
            Call(Put, prices + "/" + first, Price("DEFAULT", "USD", "3", "UserName"));
            var saved = Read(prices).Single();
            Assert.Equal(first + " 3 UserName", saved["PriceValueId"] + " " + (decimal)saved["UnitPrice"] + " " + saved["PriceTypeId"]);
        }

        [Fact]
        public void Inventory_IsKeyedByEntryAndWarehouse()
        {
            string a = NewEntry("A"), b = NewEntry("B"), north = NewWarehouse("N"), south = NewWarehouse("S");
            string ofA = "entries/" + a + "/inventories", ofB = "entries/" + b + "/inventories";
            Call(Post, ofA, Stock(a, north, "1"));
            Call(Post, ofA, Stock(a, south, "2"));
            Call(Post, ofB, Stock(b, north, "3"));
            // The route names the inventory that is written, whatever entry and warehouse the body has.
            Call(Put, ofA + "/" + north, Stock(b, south, "4", "NoSuchStatus"));
            // A body naming an unknown warehouse stores nothing.
            Assert.Equal(HttpStatusCode.Created, Call(Post, ofB, Stock(b, "No" + _id, "5")).Item1);
            Call(Delete, ofA + "/" + south);

            // Trace: a had north 1 and south 2; the PUT set a/north to 4 and the delete removed
            // a/south, leaving one row. b keeps only north at 3, because the PUT did not write
            // b/south and the unknown-warehouse post stored nothing.
            var left = Read(ofA).Single();
            Assert.Equal(north, (string)left["WarehouseCode"]);
            Assert.Equal(4m, (decimal)left["InStockQuantity"]);
            Assert.Equal("Enabled", (string)left["InventoryStatus"]);
            Assert.Equal(3m, (decimal)Read(ofB).Single()["InStockQuantity"]);
        }
    }
}
