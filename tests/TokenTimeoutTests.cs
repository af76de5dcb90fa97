/*
 * Tests how long integration API tokens live. One test runs Startup.GetIntegrationTokenTimeout in
 * a separate application domain with a temporary configuration file to see how the setting becomes
 * minutes. The other starts a copy of the site with the setting at zero and checks that its tokens
 * are refused.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Xml.Linq;
using Xunit;

namespace EPiServer.Integration.Tests
{
    /// <summary>
    /// Joins the "site" collection, so xUnit runs this class one test after another with the other
    /// tests there and passes in their shared SiteFixture.
    /// </summary>
    [Collection("site")]
    public class TokenTimeoutTests
    {
        private readonly SiteFixture _site;

        public TokenTimeoutTests(SiteFixture site)
        {
            _site = site;
        }

        [Theory]
        [InlineData("90", 90)]    // whole minutes
        [InlineData("0", 0)]      // zero is taken as it is
        [InlineData("1.5", 60)]   // not an integer: the one hour default stays
        [InlineData(null, 60)]    // not set: one hour
        public void GetIntegrationTokenTimeout_ReadsWholeMinutes(string setting, int minutes)
        {
            // The setting is read from the configuration file of an application domain of its own.
            var config = Path.GetTempFileName();
            File.WriteAllText(config, "<configuration><appSettings>"
                + (setting == null ? "" : "<add key=\"IntegrationTokenTimeout\" value=\"" + setting + "\"/>") + "</appSettings></configuration>");
            // ApplicationBase lets the new domain load the same assemblies, and ConfigurationFile
            // makes it read the temporary file instead of the test's own configuration.
            var domain = AppDomain.CreateDomain("settings", null, new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = config });
            try
            {
                // The callback returns nothing, so the result comes back through SetData and
                // GetData on the new domain, and the TimeSpan crosses the domain boundary by
                // value.
                domain.DoCallBack(() => AppDomain.CurrentDomain.SetData("timeout", Startup.GetIntegrationTokenTimeout()));
                Assert.Equal(TimeSpan.FromMinutes(minutes), (TimeSpan)domain.GetData("timeout"));
            }
            finally
            {
                // The domain is unloaded before the file is deleted, and both steps also run when
                // an assertion fails.
                AppDomain.Unload(domain);
                File.Delete(config);
            }
        }

        [Fact]
        public void Token_IsRefusedOnceExpired()
        {
            // A copy of the site whose tokens live zero minutes, on ports of its own.
            var copy = Path.Combine(Path.GetTempPath(), "expiring-site-" + Guid.NewGuid().ToString("N"));
            var source = Path.Combine(SiteFixture.Root, "site");
            foreach (var file in Directory.GetFiles(source, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".log") && !f.EndsWith(".db")))
            {
                // Keeps the path below source, so ".../site/bin/a.dll" becomes "bin/a.dll" under
                // the copy.
                var target = Path.Combine(copy, file.Substring(source.Length + 1));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            var config = XDocument.Load(Path.Combine(copy, "web.config"));
            // First throws if the site's web.config has no IntegrationTokenTimeout entry. The
            // theory above shows that zero is kept as zero.
            config.Descendants("add").First(a => (string)a.Attribute("key") == "IntegrationTokenTimeout").SetAttributeValue("value", "0");
            config.Save(Path.Combine(copy, "web.config"));
            var environment = new Dictionary<string, string>
            {
                { "SITE_DIR", copy }, { "RUN_DIR", Path.Combine(copy, "run") },
                { "HTTPS_PORT", "8444" }, { "HTTP_PORT", "8081" }, { "FASTCGI_PORT", "9001" }
            };
            // The empty argument starts the copy. The same environment is passed to the stop call
            // below, so that call stops this copy.
            SiteFixture.RunStartScript("", environment);
            try
            {
                var granted = _site.RequestToken("https://127.0.0.1:8444/episerverapi/", SiteFixture.User, SiteFixture.Password);
                Assert.Equal(HttpStatusCode.OK, granted.Item1);
                var token = (string)granted.Item2["access_token"];
                // A token with a zero-minute lifetime has already expired when it is used.
                Assert.Equal(HttpStatusCode.Unauthorized, _site.Send(HttpMethod.Get, "https://127.0.0.1:8444/episerverapi/commerce/catalogs", token).StatusCode);
                // The same call with a token of the running site, whose tokens live an hour, passes.
                Assert.Equal(HttpStatusCode.OK, _site.Send(HttpMethod.Get, SiteFixture.Https + "commerce/catalogs", _site.Token).StatusCode);
            }
            finally
            {
                SiteFixture.RunStartScript("stop", environment);
                Directory.Delete(copy, true);
            }
        }
    }
}
