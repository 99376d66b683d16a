using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Xml.Linq;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Web;
using System.Web.Hosting;
using System.Web.Http;
using Meldevia.Web;

[assembly: TestFramework("Meldevia.Tests.ProgramTestFramework", "Meldevia.Tests")]

namespace Meldevia.Tests
{
    // The started program in memory: the same registration Global.asax runs, called as a user named in the header.
    public static class TestProgram
    {
        /// <summary>
        /// A fresh folder for each run, so runs never share data files.
        /// </summary>
        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "meldevia-tests-" + Guid.NewGuid().ToString("N"));

        static TestProgram()
        {
            Directory.CreateDirectory(DataFolder);
            // |DataDirectory| in connection strings resolves to this AppDomain value.
            AppDomain.CurrentDomain.SetData("DataDirectory", DataFolder);
            Azurite.EnsureStarted(DataFolder);

            // Mono's HttpRuntime swaps in the web configuration system, which outside a real host reads nothing once a
            // request's HttpContext exists: keep the application configuration (Web.config with the tests' Local.config) instead.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var clientConfigSystem = configSystem.GetValue(null);
            // Running HttpRuntime's class constructor here puts its swap between the read and the
            // restore. Left to its first use, the swap would come after the restore and stay.
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            configSystem.SetValue(null, clientConfigSystem);
        }

        /// <summary>
        /// Built once, at the first Start or Send, and shared by all tests.
        /// </summary>
        private static readonly Lazy<HttpServer> Server = new Lazy<HttpServer>(() =>
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            // Initializing here makes registration errors surface at first use instead of inside a
            // request.
            config.EnsureInitialized();
            return new HttpServer(config);
        });

        // Starts the program in memory: the container behind Ioc, as Global.asax builds it.
        public static void Start()
        {
            GC.KeepAlive(Server.Value);
        }

        public static HttpResponseMessage Send(HttpMethod method, string path, string user = null, string json = null)
        {
            var url = "http://localhost/" + path;
            var server = Server.Value;
            var query = path.Contains("?") ? path.Substring(path.IndexOf('?') + 1) : "";
            // Program code reads HttpContext.Current, so each request gets one. For "forms?id=1"
            // the path is "forms" and the query is "id=1".
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, path.Split('?')[0], query, TextWriter.Null));
            var request = new HttpRequestMessage(method, url);
            if (user != null)
            {
                // This is the header App Service authentication sets for the signed-in user. With
                // no user the header is left out.
                request.Headers.Add("X-MS-CLIENT-PRINCIPAL-NAME", user);
            }

            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }

            try
            {
                return new HttpClient(server).SendAsync(request).Result;
            }
            finally
            {
                // Cleared even on failure, so nothing later on this thread sees this request's
                // context.
                HttpContext.Current = null;
            }
        }

        public static string Read(this HttpResponseMessage response)
        {
            return response.Content?.ReadAsStringAsync().Result;
        }

        // Changes app settings of the test configuration in memory (Mono's client configuration system keeps the loaded
        // Configuration; TestProgram restores that system); answers the values they had.
        public static Dictionary<string, string> Settings(Dictionary<string, string> values)
        {
            var system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            var settings = ((Configuration)system.GetType().GetProperty("Configuration", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(system)).AppSettings.Settings;
            // Every key must already be in appSettings, because a missing one has no entry to read
            // or set.
            var before = values.Keys.ToDictionary(k => k, k => settings[k].Value);
            foreach (var value in values)
            {
                settings[value.Key].Value = value.Value;
                // Checks that ConfigurationManager reads the changed value rather than a copy.
                Assert.Equal(value.Value, ConfigurationManager.AppSettings[value.Key]);
            }

            // Passing the answer back to Settings restores the old values.
            return before;
        }
    }

    // Writes the test configuration before any test runs, so that nothing reads the configuration earlier.
    public class ProgramTestFramework : XunitTestFramework
    {
        public ProgramTestFramework(IMessageSink messageSink)
            : base(messageSink)
        {
            // The class constructor runs only once, and forcing it here fixes that run before any
            // test class loads.
            RuntimeHelpers.RunClassConstructor(typeof(TestProgram).TypeHandle);
        }
    }
}
