/*
 * Runs the site under test for the whole "site" collection. The constructor starts the site with
 * the repository's start script, builds an HttpClient that accepts its certificate and fetches a
 * bearer token; Dispose runs the script with "stop". All test classes share the one Client and
 * Token. Post and RunTask build on Send, while CreateCatalog and Zip prepare data. Every request
 * blocks on its task's Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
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
            // The site must be running before the token request below, so the script runs first;
            // an empty argument runs "start.sh " with no subcommand.
            RunStartScript("");
            // The start script makes a self-signed certificate.
            Client = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (request, certificate, chain, errors) => true });
            // If the token reply lacks access_token, Token stays null and later requests go out
            // without an Authorization header.
            Token = (string)RequestToken(Https, User, Password).Item2["access_token"];
        }

        public string Token { get; private set; }

        public Tuple<HttpStatusCode, JObject> RequestToken(string baseUri, string user, string password)
        {
            // An OAuth 2.0 password grant, sent as a URL-encoded form to the token route.
            var form = new FormUrlEncodedContent(new Dictionary<string, string> { { "grant_type", "password" }, { "username", user }, { "password", password } });
            var response = Client.PostAsync(baseUri + "token", form).Result;
            var body = response.Content.ReadAsStringAsync().Result;
            // A body that is not a JSON object becomes an empty JObject, so callers can index it
            // without a null check.
            return Tuple.Create(response.StatusCode, body.StartsWith("{") ? JObject.Parse(body) : new JObject());
        }

        public HttpResponseMessage Send(HttpMethod method, string uri, string token, string json = null, HttpContent content = null)
        {
            var request = new HttpRequestMessage(method, uri);
            if (token != null)
            {
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
            }
            // A JSON string takes precedence over content; with neither, the request has no body.
            request.Content = json == null ? content : new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            return Client.SendAsync(request).Result;
        }

        public void Post(string resource, string json)
        {
            var response = Send(HttpMethod.Post, Https + "commerce/" + resource, Token, json);
            Assert.True(response.IsSuccessStatusCode, resource + ": " + response.Content.ReadAsStringAsync().Result);
        }

        // A catalog c{id} in English and Swedish, with a top-level node n{id} and a product e{id}.
        public void CreateCatalog(string id)
        {
            var dates = "\"StartDate\":\"2020-01-01T00:00:00\",\"EndDate\":\"2099-01-01T00:00:00\",\"IsActive\":true";
            // Doubled braces in the interpolated strings emit literal braces. The catalog is
            // posted first because the node and entry both name it.
            Post("catalogs", $"{{\"Name\":\"c{id}\",{dates},\"DefaultCurrency\":\"USD\",\"DefaultLanguage\":\"en\",\"WeightBase\":\"kgs\",\"Languages\":[{{\"LanguageCode\":\"en\",\"Catalog\":\"c{id}\"}},{{\"LanguageCode\":\"sv\",\"Catalog\":\"c{id}\"}}]}}");
            Post("nodes", $"{{\"Code\":\"n{id}\",\"Name\":\"n{id}\",\"Catalog\":\"c{id}\",\"MetaClass\":\"CategoryNode\",\"ParentNodeCode\":\"\",{dates}}}");
            Post("entries", $"{{\"Code\":\"e{id}\",\"Name\":\"e{id}\",\"Catalog\":\"c{id}\",\"MetaClass\":\"ProductEntry\",\"EntryType\":\"Product\",{dates}}}");
        }

        // A zip of the given files (path, text).
        public static byte[] Zip(IDictionary<string, string> files)
        {
            var dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            foreach (var file in files)
            {
                // Keys may include folders, e.g. "a/b.txt", which are created inside a fresh temp
                // folder before the text is written.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, file.Key)));
                File.WriteAllText(Path.Combine(dir, file.Key), file.Value);
            }
            // The zip is written beside the folder it packs, not inside it; both are removed once
            // the bytes are read.
            ZipFile.CreateFromDirectory(dir, dir + ".zip");
            var bytes = File.ReadAllBytes(dir + ".zip");
            Directory.Delete(dir, true);
            File.Delete(dir + ".zip");
            return bytes;
        }

        // Uploads the file, waits until the task has ended and returns its log.
        public JArray RunTask(string route, byte[] file, string fileName)
        {
            var content = new MultipartFormDataContent { { new ByteArrayContent(file), "file", fileName } };
            var task = (string)JToken.Parse(Send(HttpMethod.Post, Https + "commerce/" + route, Token, content: content).Content.ReadAsStringAsync().Result);
            // Up to 300 polls 100 ms apart, about 30 seconds plus request time, before giving up.
            for (var i = 0; i < 300; i++)
            {
                var status = JObject.Parse(Send(HttpMethod.Get, $"{Https}commerce/task/{task}/status", Token).Content.ReadAsStringAsync().Result);
                // Completed and Failed both end the wait, so callers must read the log to tell
                // them apart.
                if ((string)status["StageName"] == "Completed" || (string)status["StageName"] == "Failed")
                {
                    return JArray.Parse(Send(HttpMethod.Get, $"{Https}commerce/task/{task}/log", Token).Content.ReadAsStringAsync().Result);
                }
                Thread.Sleep(100);
            }
            throw new TimeoutException("Task " + task + " did not end.");
        }

        public void Dispose()
        {
            RunStartScript("stop");
        }

        public static void RunStartScript(string argument, IDictionary<string, string> environment = null)
        {
            // Runs in the repository root so start.sh is found; the given variables are added to
            // the inherited environment.
            var info = new ProcessStartInfo("bash", "start.sh " + argument) { WorkingDirectory = Root, UseShellExecute = false };
            foreach (var variable in environment ?? new Dictionary<string, string>())
            {
                info.EnvironmentVariables[variable.Key] = variable.Value;
            }
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                // A non-zero exit code fails the test, with the command line in the message.
                Assert.True(process.ExitCode == 0, "bash start.sh " + argument + " failed");
            }
        }

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            // Walks up from the test binaries' folder until it reaches the one holding
            // Backend.sln.
            while (!File.Exists(Path.Combine(dir.FullName, "Backend.sln")))
            {
                dir = dir.Parent;
            }
            return dir.FullName;
        }
    }

    /// <summary>
    /// Binds the "site" collection name to one shared SiteFixture; xUnit does not run tests of one
    /// collection in parallel.
    /// </summary>
    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteFixture>
    {
    }
}
