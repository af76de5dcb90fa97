/*
 * Checks sign-in and transport rules. The version route answers without a token, and tokens are
 * issued only over HTTPS and only for the right password. Catalog calls need both a bearer token
 * and HTTPS, and each call leaves one log line with its credentials masked. Expected values come
 * straight from the site's config and log files under the fixture's root.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EPiServer.Integration.Tests
{
    [Collection("site")]
    public class SignInTests
    {
        private readonly SiteFixture _site;

        public SignInTests(SiteFixture site)
        {
            _site = site;
        }

        [Fact]
        public void Version_AnswersWithoutToken()
        {
            var response = _site.Send(HttpMethod.Get, SiteFixture.Https + "version", null);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var version = JObject.Parse(response.Content.ReadAsStringAsync().Result);
            Assert.Equal("EPiServer.Integration.Core", (string)version["Component"]);
            Assert.Equal("Alpha 0.6", (string)version["Version"]);
        }

        [Fact]
        public void Token_IsIssuedOverHttpsForTheApiUserOnly()
        {
            // The token lifetime is the IntegrationTokenTimeout setting in the site's web.config,
            // in minutes; a value of 20 there means an expires_in of 1200 seconds.
            var minutes = int.Parse(XDocument.Load(Path.Combine(SiteFixture.Root, "site", "web.config"))
                .Descendants("add").First(a => (string)a.Attribute("key") == "IntegrationTokenTimeout").Attribute("value").Value);
            var granted = _site.RequestToken(SiteFixture.Https, SiteFixture.User, SiteFixture.Password);
            Assert.Equal(HttpStatusCode.OK, granted.Item1);
            Assert.Equal("bearer", (string)granted.Item2["token_type"]);
            Assert.Equal(minutes * 60, (int)granted.Item2["expires_in"]);
            Assert.False(string.IsNullOrEmpty((string)granted.Item2["access_token"]));

            var refused = _site.RequestToken(SiteFixture.Https, SiteFixture.User, "wrong");
            Assert.Equal(HttpStatusCode.BadRequest, refused.Item1);
            // invalid_grant is the OAuth 2.0 error code for a rejected password grant.
            Assert.Equal("invalid_grant", (string)refused.Item2["error"]);

            var plain = _site.RequestToken(SiteFixture.Http, SiteFixture.User, SiteFixture.Password);
            Assert.NotEqual(HttpStatusCode.OK, plain.Item1);
            // RequestToken returns an empty object for a non-JSON reply, so this reads null
            // instead of throwing.
            Assert.Null(plain.Item2["access_token"]);
        }

        [Fact]
        public void Catalogs_NeedBearerTokenAndHttps()
        {
            var listed = _site.Send(HttpMethod.Get, SiteFixture.Https + "commerce/catalogs", _site.Token);
            Assert.Equal(HttpStatusCode.OK, listed.StatusCode);
            Assert.IsType<JArray>(JToken.Parse(listed.Content.ReadAsStringAsync().Result));

            Assert.Equal(HttpStatusCode.Unauthorized, _site.Send(HttpMethod.Get, SiteFixture.Https + "commerce/catalogs", null).StatusCode);
            // A malformed token is refused the same way as no token.
            Assert.Equal(HttpStatusCode.Unauthorized, _site.Send(HttpMethod.Get, SiteFixture.Https + "commerce/catalogs", "not-a-token").StatusCode);

            var plain = _site.Send(HttpMethod.Get, SiteFixture.Http + "commerce/catalogs", _site.Token);
            Assert.Equal(HttpStatusCode.Forbidden, plain.StatusCode);
            Assert.Equal("SSL Required", plain.ReasonPhrase);
        }

        [Fact]
        public void ApiCallLog_HasOneLinePerCallWithCredentialsMasked()
        {
            var log = Path.Combine(SiteFixture.Root, "site", "App_Data", "ApiCalls.log");
            var marker = Guid.NewGuid().ToString("N");
            // The unique marker in the path picks out this call's log line. The log is read right
            // after the call with no wait, so the line must already be written.
            _site.Send(HttpMethod.Get, SiteFixture.Https + "commerce/catalogs/" + marker, _site.Token);
            var lines = File.ReadAllLines(log).Where(l => l.Contains(marker)).ToList();
            Assert.Single(lines);
            Assert.Contains("Authorization:***", lines[0]);
            Assert.DoesNotContain(_site.Token, lines[0]);
        }
    }
}
