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
        // The program's Web.config with these settings changed, for requests (Web.config) and for calls outside one.
        private static readonly Dictionary<string, string> Settings = new Dictionary<string, string>
        {
            ["ActiveFeatureToggles"] = "DoNotRunTimerjobsAsync,Flag1",
            ["MeldeviaRole:Admin_Timerjob_Admin"] = "timer@contoso.com",
            ["MeldeviaRole:Admin_Languages_Admin"] = "lang@contoso.com",
            ["SqlServerStandInSchema"] = "MeldeviaSchema.sql",
            // issue 4
            ["SharePointStandInTenantFile"] = "Data/tenant.json",
            ["SharePointStandInOutbox"] = "outbox",
            // issue 5
            ["GraphBaseUrl"] = "http://127.0.0.1:18050",
            ["AzureAdBaseUrl"] = "http://127.0.0.1:18050",
            // issue 6
            // issue 7
            // issue 8
            // issue 9 and 10
            ["MeldeviaRole:Modules_Global_Admin"] = "nbadmin@contoso.com",
            ["ReachApiUri"] = "http://127.0.0.1:18100/",
            ["ReachApiKey"] = "reach-test-key",
            // issue 11
            // issue 12
            // issue 13
            // issue 14
            ["ApplicationInsightsAzureAdBaseUrl"] = "http://127.0.0.1:18140",
            ["AzureManagementBaseUrl"] = "http://127.0.0.1:18140",
            // issue 15
        };

        public static readonly string DataFolder = Path.Combine(Path.GetTempPath(), "meldevia-tests-" + Guid.NewGuid().ToString("N"));

        static TestProgram()
        {
            var bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(DataFolder);
            Azurite.EnsureStarted(DataFolder); // issue 6: blob storage
            var config = XDocument.Load(Path.Combine(bin, "Program.Web.config"));
            config.Root.Element("connectionStrings").Elements("add").Single(e => (string)e.Attribute("name") == "MeldeviaContainer")
                .SetAttributeValue("connectionString", "Data Source=" + Path.Combine(DataFolder, "meldevia.sqlite"));
            foreach (var setting in Settings)
            {
                var element = config.Root.Element("appSettings").Elements("add").FirstOrDefault(e => (string)e.Attribute("key") == setting.Key);
                if (element == null)
                {
                    config.Root.Element("appSettings").Add(element = new XElement("add", new XAttribute("key", setting.Key)));
                }

                element.SetAttributeValue("value", setting.Value);
            }

            config.Save(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            ConfigurationManager.RefreshSection("appSettings");
            ConfigurationManager.RefreshSection("connectionStrings");

            // Mono's HttpRuntime swaps in the web configuration system, which outside a real host reads nothing once a
            // request's HttpContext exists: keep the application configuration (the Web.config written above) instead.
            var configSystem = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.Static | BindingFlags.NonPublic);
            var clientConfigSystem = configSystem.GetValue(null);
            RuntimeHelpers.RunClassConstructor(typeof(HttpRuntime).TypeHandle);
            configSystem.SetValue(null, clientConfigSystem);
        }

        private static readonly Lazy<HttpServer> Server = new Lazy<HttpServer>(() =>
        {
            var config = new HttpConfiguration();
            WebApiConfig.Register(config);
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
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
            HttpContext.Current = new HttpContext(new SimpleWorkerRequest("/", AppDomain.CurrentDomain.BaseDirectory, path.Split('?')[0], query, TextWriter.Null));
            var request = new HttpRequestMessage(method, url);
            if (user != null)
            {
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
                HttpContext.Current = null;
            }
        }

        public static string Read(this HttpResponseMessage response)
        {
            return response.Content?.ReadAsStringAsync().Result;
        }
    }

    // Writes the test configuration before any test runs, so that nothing reads the configuration earlier.
    public class ProgramTestFramework : XunitTestFramework
    {
        public ProgramTestFramework(IMessageSink messageSink)
            : base(messageSink)
        {
            RuntimeHelpers.RunClassConstructor(typeof(TestProgram).TypeHandle);
        }
    }
}
