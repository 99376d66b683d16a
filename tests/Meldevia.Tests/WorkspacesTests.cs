using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Briretro.DAL.EF.DAL;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using static Meldevia.Tests.BusinessAppData;

namespace Meldevia.Tests
{
    // Workspaces (012): an Admin creates an instance of a Projects or Communities app (the app first when new).
    public class WorkspacesTests : IDisposable
    {
        private const string Admin = "admin@contoso.com", Bob = "bob@contoso.com";

        private readonly Meldevia.CloudStandIn.CloudStandInServer _cloud = new Meldevia.CloudStandIn.CloudStandInServer();

        // The program, the cloud stand-in (the users' directory) on the port of GraphBaseUrl, a tenant with two sites.
        public WorkspacesTests()
        {
            TestProgram.Start();
            _cloud.Start(new Uri(ConfigurationManager.AppSettings["GraphBaseUrl"]).Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "WorkspacesCloud.json"));
            SharePointStandIn.TenantFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "WorkspacesTenant.json");
            PrincipalId(Admin);
            PrincipalId(Bob);
        }

        public void Dispose()
        {
            _cloud.Stop();
            SharePointStandIn.TenantFile = null;
        }

        private static HttpResponseMessage Post(string user, string appName, string sample, string url = null)
        {
            // Title is built from the sample and app name, for example "Projects of
            // Projectsa1b2c3". Url is null when none is given, and SampleConfiguration.Name picks
            // the sample.
            return TestProgram.Send(HttpMethod.Post, "api/meldevia/workspaces/v1/workspaceinstances", user,
                JsonConvert.SerializeObject(new { AppName = appName, Title = sample + " of " + appName, Url = url, SampleConfiguration = new { Name = sample } }));
        }

        private static JToken Created(string appName, string sample, string url)
        {
            var response = Post(Admin, appName, sample, url);
            // The body is the assertion message, so a failed status shows the server's error
            // detail, which TestProgram always includes.
            Assert.True(response.IsSuccessStatusCode, response.Read());
            return JToken.Parse(response.Read());
        }

        private static string NewAppName(string sample)
        {
            // The first six hex characters of a new GUID, for example "Projects" plus "a1b2c3",
            // keep BA_App names apart between tests and runs.
            return sample + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        [Fact]
        public void ProjectsInstanceIsCreatedWithTheAppTheTemplateAndTheProjectSetup()
        {
            var appName = NewAppName("Projects");
            var instance = Created(appName, "Projects", "https://contoso.sharepoint.com/sites/projects");
            var id = (int)instance["Id"];
            Assert.Equal("https://contoso.sharepoint.com/sites/projects", (string)instance["Url"]);
            using (var db = new MeldeviaContainer())
            {
                // The Projects sample stores this template path on the new app's row.
                Assert.Equal(@"ProjectSpace\SiteTemplates\Collaboration\Template.xml", db.BA_App.Single(a => a.Name == appName).SiteTemplatePath);
            }

            // Read back as Bob. The instance's only administrator is the admin who posted it.
            Assert.Equal(Admin, (string)Call(HttpMethod.Get, "Instances/" + id + "/Administration", Bob)["Administrators"].Single()["LoginName"]);
            var siteType = Call(HttpMethod.Get, "SiteTypes/" + id, Bob).Single();
            Assert.Equal("Collaboration", (string)siteType["Name"]);
            Assert.True((bool)siteType["ApprovalEnabled"]);
            Assert.Equal("https://contoso.sharepoint.com/sites", (string)Call(HttpMethod.Get, "SiteTypes/" + id + "/" + siteType["Id"] + "/RepositorySetting", Bob)["RepositoryUrl"]);
            Assert.Equal(new[] { "Owners", "Members", "Visitors" }, Call(HttpMethod.Get, "SiteTypes/" + id + "/" + siteType["Id"] + "/Roles", Bob).Select(r => (string)r["Name"]));
            Assert.Equal(new[] { "ProjectNumber", "StartDate", "EndDate", "Status" }, Call(HttpMethod.Get, "SiteTypes/" + siteType["Id"] + "/Metadata", Bob).Select(f => (string)f["Name"]));

            // A second instance of the app: the app is not created again.
            var second = (int)Created(appName, "Projects", null)["Id"];
            // The second post passes no Url and creates no second app. Both instances are listed
            // under the one app name, sorted so the order returned doesn't matter.
            Assert.Equal(new[] { id, second }, Call(HttpMethod.Get, "Instances/App/" + appName, Bob).Select(i => (int)i["Id"]).OrderBy(i => i));
        }

        [Fact]
        public void CommunitiesInstanceIsOpenToEverybodyWithOffice365Groups()
        {
            var appName = NewAppName("Communities");
            var id = (int)Created(appName, "Communities", "https://contoso.sharepoint.com/sites/communities")["Id"];
            var siteType = Call(HttpMethod.Get, "SiteTypes/" + id, Bob).Single();
            // Unlike Projects, the Communities site type has approval off. Its repository settings
            // create an Office 365 group that isn't private, and it has a single metadata field.
            Assert.False((bool)siteType["ApprovalEnabled"]);
            var settings = Call(HttpMethod.Get, "SiteTypes/" + id + "/" + siteType["Id"] + "/RepositorySetting", Bob);
            Assert.True((bool)settings["CreateO365Group"]);
            Assert.False((bool)settings["IsPrivate"]);
            Assert.Equal("Topic", (string)Call(HttpMethod.Get, "SiteTypes/" + siteType["Id"] + "/Metadata", Bob).Single()["Name"]);
            // CanCreateSites answers true for Bob on this instance.
            Assert.True((bool)Call(HttpMethod.Get, "Sites/" + id + "/CanCreateSites", Bob));
        }

        [Fact]
        public void OnlyAnAdminCreatesAnInstanceOnAnExistingSite()
        {
            var appName = NewAppName("Projects");
            // Bob gets 403. The admin gets 500 for a site URL the tenant file has no site for. In
            // neither case does a BA_App row with the name exist afterwards.
            Assert.Equal(HttpStatusCode.Forbidden, Post(Bob, appName, "Projects").StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, Post(Admin, appName, "Projects", "https://contoso.sharepoint.com/sites/none").StatusCode);
            using (var db = new MeldeviaContainer())
            {
                Assert.False(db.BA_App.Any(a => a.Name == appName));
            }
        }
    }
}
