using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace EPiServer.Integration.Tests
{
    /// <summary>
    /// Starts the program the way the README does (bash start.sh) and stops it afterwards.
    /// </summary>
    public class SiteFixture : IDisposable
    {
        // start.sh reads the same port settings.
        public static readonly string Https = "https://127.0.0.1:" + (Environment.GetEnvironmentVariable("HTTPS_PORT") ?? "8443") + "/episerverapi/";
        public static readonly string Http = "http://127.0.0.1:" + (Environment.GetEnvironmentVariable("HTTP_PORT") ?? "8080") + "/episerverapi/";
        public const string User = "admin";
        public const string Password = "Integration1!";
        public static readonly string Root = FindRoot();
        public readonly HttpClient Client;

        public SiteFixture()
        {
            RunStartScript("");
            // The start script makes a self-signed certificate.
            Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true });
            Token = (string)RequestToken(Https, User, Password).Item2["access_token"];
        }

        public string Token { get; private set; }

        public Tuple<HttpStatusCode, JObject> RequestToken(string baseUri, string user, string password)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "password" }, { "username", user }, { "password", password } });
            var response = Client.PostAsync(baseUri + "token", form).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            return Tuple.Create(response.StatusCode, body.StartsWith("{") ? JObject.Parse(body) : new JObject());
        }

        public HttpResponseMessage Send(HttpMethod method, string uri, string token, string json = null)
        {
            var request = new HttpRequestMessage(method, uri);
            if (token != null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            if (json != null)
            {
                request.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            }
            return Client.SendAsync(request).Result;
        }

        public void Dispose()
        {
            RunStartScript("stop");
        }

        public static void RunStartScript(string argument, IDictionary<string, string> environment = null)
        {
            var info = new ProcessStartInfo("bash", "start.sh " + argument) { WorkingDirectory = Root, UseShellExecute = false };
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                Assert.True(process.ExitCode == 0, "bash start.sh " + argument + " failed");
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
