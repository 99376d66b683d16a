/*
 * xUnit builds this class again for each test, so the field initializer runs BusinessAppData.Start
 * each time, and Dispose stops the server and clears TenantFile. Each test creates its own app and
 * instance through Instance(Admin), so site types, roles and sites never mix between tests.
 * Principals, however, are found by login and shared. Requests go through Call, which throws
 * HttpRequestException on any failure status. The SharePoint state is checked directly with
 * ISharePointSiteManager from IoC.
 */
using System;
using System.Linq;
using System.Net.Http;
using Briretro.BLL.IoC;
using Briretro.DAL.EF.DAL;
using BusinessApp.Model;
using BusinessApp.BLL.Managers;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using static Meldevia.Tests.BusinessAppData;

namespace Meldevia.Tests
{
    public class BusinessAppTests : IDisposable
    {
        /// <summary>
        /// Admin administers every instance created here. The other users start with no rights on
        /// it.
        /// </summary>
        private const string Admin = "anna@contoso.com", Requester = "bob@contoso.com", Carl = "carl@contoso.com", Dora = "dora@contoso.com";

        private readonly Meldevia.CloudStandIn.CloudStandInServer _cloud = BusinessAppData.Start();

        public void Dispose()
        {
            _cloud.Stop();
            // Clearing TenantFile keeps other test classes from reading the BusinessApp tenant.
            SharePointStandIn.TenantFile = null;
        }

        [Fact]
        public void MetadataTypesAreTheFieldKinds()
        {
            Assert.Contains("taxonomy", Call(HttpMethod.Get, "MetadataTypes", Requester).Values<string>());
        }

        [Fact]
        public void InstancesAreListedAndAdministered()
        {
            var instance = Instance(Admin);
            var bobId = PrincipalId(Requester);
            PrincipalId(Carl);
            PrincipalId(Dora);
            // The app route takes the app's name, which is the first word of the instance title.
            Assert.Equal(instance.Id, (int)Call(HttpMethod.Get, "Instances/App/" + instance.Title.Split(' ')[0], Requester).Single()["Id"]);
            Assert.Equal(instance.Title, (string)Call(HttpMethod.Get, "Instances/" + instance.Id, Requester).Single()["Title"]);

            // Administrators: only an administrator adds or removes one.
            Assert.Contains("UnauthorizedAccessException", Assert.Throws<HttpRequestException>(() => Call(HttpMethod.Post, "Instances/" + instance.Id + "/Administrators", Requester, new { LoginName = Requester })).Message);
            // Principals made by PrincipalId carry their login as display name, so the new
            // administrator's DisplayName equals the login.
            Assert.Equal(Carl, (string)Call(HttpMethod.Post, "Instances/" + instance.Id + "/Administrators", Admin, new { LoginName = Carl })["DisplayName"]);
            Assert.Equal(new[] { Admin, Carl }, Call(HttpMethod.Get, "Instances/" + instance.Id + "/Administration", Requester)["Administrators"].Select(a => (string)a["LoginName"]).OrderBy(l => l));
            // Administrators can be removed by login name, as here, or by numeric principal ID, as
            // two lines below.
            Call(HttpMethod.Delete, "Instances/" + instance.Id + "/Administrators/" + Carl, Admin);
            Call(HttpMethod.Post, "Instances/" + instance.Id + "/Administrators", Admin, new { LoginName = Dora });
            Call(HttpMethod.Delete, "Instances/" + instance.Id + "/Administrators/" + PrincipalId(Dora), Admin);
            // After both removals only the original administrator is left.
            Assert.Equal(new[] { Admin }, Call(HttpMethod.Get, "Instances/" + instance.Id + "/Administration", Requester)["Administrators"].Select(a => (string)a["LoginName"]));

            // Metadata fields of the instance.
            Call(HttpMethod.Post, "Instances/" + instance.Id + "/Metadata/false", Admin, new[] { new { Name = "Budget", Type = "number" }, new { Name = "Client", Type = "text" } });
            var fields = Call(HttpMethod.Get, "Instances/" + instance.Id + "/Metadata", Requester);
            Assert.Equal(new[] { "Budget", "Client" }, fields.Select(f => (string)f["Name"]));
            // The first field, Budget, is removed by its Id, which leaves only Client.
            Call(HttpMethod.Delete, "Instances/" + instance.Id + "/Metadata/" + fields[0]["Id"], Admin);
            Assert.Equal("Client", (string)Call(HttpMethod.Get, "Instances/" + instance.Id + "/Metadata", Requester).Single()["Name"]);

            // Who may create sites.
            Call(HttpMethod.Post, "Instances/" + instance.Id + "/SiteCreationPermissions", Admin, new[] { new { PrincipalID = bobId } });
            Assert.Equal(Requester, (string)Call(HttpMethod.Get, "Instances/" + instance.Id + "/SiteCreationPermissions", Requester).Single()["LoginName"]);
            // Only the principal given the site creation permission can create sites. A user
            // without it gets false.
            Assert.True((bool)Call(HttpMethod.Get, "Sites/" + instance.Id + "/CanCreateSites", Requester));
            Assert.False((bool)Call(HttpMethod.Get, "Sites/" + instance.Id + "/CanCreateSites", Dora));

            // An archived instance takes no new sites.
            Call(HttpMethod.Put, "Instances/" + instance.Id + "/Actions/Archive", Admin, new { });
            // Archiving keeps the instance visible but marks it IsArchived, and it stops site
            // creation until UnArchive.
            Assert.True((bool)Call(HttpMethod.Get, "Instances/" + instance.Id, Requester).Single()["IsArchived"]);
            Assert.False((bool)Call(HttpMethod.Get, "Sites/" + instance.Id + "/CanCreateSites", Requester));
            Call(HttpMethod.Put, "Instances/" + instance.Id + "/Actions/UnArchive", Admin);
            Assert.True((bool)Call(HttpMethod.Get, "Sites/" + instance.Id + "/CanCreateSites", Requester));
            // The instance has no site types yet, so it has no roles.
            Assert.Empty(Call(HttpMethod.Get, "Instances/" + instance.Id + "/Roles", Requester));
        }

        [Fact]
        public void SiteTypesAreDesignedByAdministrators()
        {
            var instance = Instance(Admin);
            var carlId = PrincipalId(Carl);
            // A non-administrator may not create site types.
            Assert.Contains("UnauthorizedAccessException", Assert.Throws<HttpRequestException>(() => Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/Create", Requester, "Project")).Message);
            // The instance field is defined before the site type exists. This is why the new type
            // lists Client first further down.
            Call(HttpMethod.Post, "Instances/" + instance.Id + "/Metadata/false", Admin, new[] { new { Name = "Client", Type = "text" } });
            var siteType = Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/Create", Admin, "Project");
            var id = (int)siteType["Id"];
            // The Update response returns the new name.
            Assert.Equal("Projects", (string)Call(HttpMethod.Post, "SiteTypes/" + id + "/Update", Admin, new { Name = "Projects", ApprovalEnabled = true })["Name"]);
            Assert.True((bool)Call(HttpMethod.Get, "SiteTypes/" + instance.Id, Requester).Single()["ApprovalEnabled"]);
            Assert.DoesNotContain(Call(HttpMethod.Get, "SiteTypes/" + id + "/availableNoticeboardChannels", Requester)["channels"], c => (int)c["Id"] == 1);

            // Metadata: the instance's field came with the new type; own fields are added, sorted, removed.
            Call(HttpMethod.Post, "SiteTypes/" + id + "/Metadata", Admin, new { Name = "Budget", Type = "number" });
            // Trace: the type now holds Client from the instance, then Budget, then Due.
            Call(HttpMethod.Post, "SiteTypes/" + id + "/Metadata", Admin, new { Name = "Due", Type = "datetime" });
            var fields = Call(HttpMethod.Get, "SiteTypes/" + id + "/Metadata", Requester);
            Assert.Equal(new[] { "Client", "Budget", "Due" }, fields.Select(f => (string)f["Name"]));
            // Due (index 2) moves to sort order 0 and Budget gets a new title. Client (index 0) is
            // deleted, so the list reads Due, then "Budget (EUR)".
            Call(HttpMethod.Put, "SiteTypes/" + id + "/Metadata/SetSortOrder", Admin, new { Id = (int)fields[2]["Id"], SortOrder = 0 });
            Call(HttpMethod.Put, "SiteTypes/" + id + "/Metadata", Admin, new[] { new { Id = (int)fields[1]["Id"], Name = "Budget", Title = "Budget (EUR)", Type = "number" } });
            Call(HttpMethod.Delete, "SiteTypes/" + id + "/Metadata/" + fields[0]["Id"], Admin);
            fields = Call(HttpMethod.Get, "SiteTypes/" + id + "/Metadata", Requester);
            Assert.Equal(new[] { "Due", "Budget (EUR)" }, fields.Select(f => (string)f["Title"]));
            // The Design list still offers the instance field Client, so it can be added to the
            // type again. It comes back last, linked by InstanceDefinitionId, and removing it
            // leaves two fields.
            var client = Call(HttpMethod.Get, "SiteTypes/" + id + "/Metadata/Design", Requester).Single(f => (string)f["Name"] == "Client");
            Call(HttpMethod.Post, "SiteTypes/" + id + "/Metadata/AddInstanceMetadataDefinition", Admin, new { Id = (int)client["Id"] });
            Assert.Equal((int)client["Id"], (int)Call(HttpMethod.Get, "SiteTypes/" + id + "/Metadata", Requester).Last()["InstanceDefinitionId"]);
            Call(HttpMethod.Post, "SiteTypes/" + id + "/Metadata/RemoveInstanceMetadataDefinition", Admin, new { Id = (int)client["Id"] });
            Assert.Equal(2, Call(HttpMethod.Get, "SiteTypes/" + id + "/Metadata", Requester).Count());
            // This instance field is posted with true while the type already exists, and it is
            // expected to show up last on that type.
            Call(HttpMethod.Post, "Instances/" + instance.Id + "/Metadata/true", Admin, new[] { new { Name = "Region", Type = "select", Options = "[\"North\",\"South\"]" } });
            Assert.Equal("Region", (string)Call(HttpMethod.Get, "SiteTypes/" + id + "/Metadata", Requester).Last()["Name"]);

            // Roles with default principals.
            var role = Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/" + id + "/Roles", Admin, new { Name = "Members", SharePointGroup = "Members", DefaultPrincipals = new[] { new { PrincipalID = carlId } } });
            // The role's default principals come back in both the create response and the role
            // list.
            Assert.Equal(Carl, (string)role["DefaultPrincipals"].Single()["LoginName"]);
            var roles = Call(HttpMethod.Get, "SiteTypes/" + instance.Id + "/" + id + "/Roles", Requester);
            Assert.Equal(Carl, (string)roles.Single()["DefaultPrincipals"].Single()["LoginName"]);
            // The instance's role list gathers the roles of its site types.
            Assert.Equal("Members", (string)Call(HttpMethod.Get, "Instances/" + instance.Id + "/Roles", Requester).Single()["Name"]);
            Call(HttpMethod.Delete, "SiteTypes/" + instance.Id + "/" + id + "/Roles/" + role["Id"], Admin);
            Assert.Empty(Call(HttpMethod.Get, "SiteTypes/" + instance.Id + "/" + id + "/Roles", Requester));

            // Repository settings; a prefix another type of the repository uses is not valid.
            var prefix = "p" + id + "-";
            // The prefix contains the site type ID, so each test's prefix is distinct.
            Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/" + id + "/RepositorySetting", Admin, new { RepositoryUrl = "https://contoso.sharepoint.com/sites", Template = "STS#3", Prefix = prefix });
            Assert.Equal(prefix, (string)Call(HttpMethod.Get, "SiteTypes/" + instance.Id + "/" + id + "/RepositorySetting", Requester)["Prefix"]);
            // The second type shares the repository URL but has no prefix of its own.
            var other = (int)Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/Create", Admin, "Other")["Id"];
            Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/" + other + "/RepositorySetting", Admin, new { RepositoryUrl = "https://contoso.sharepoint.com/sites" });
            // A prefix already used by another type of the same repository is refused. A different
            // prefix is accepted, and one containing a space ("a b", URL-encoded) is refused.
            Assert.False((bool)Call(HttpMethod.Get, "SiteTypes/" + other + "/IsPrefixValid?prefix=" + prefix, Requester));
            Assert.True((bool)Call(HttpMethod.Get, "SiteTypes/" + other + "/IsPrefixValid?prefix=x" + prefix, Requester));
            Assert.False((bool)Call(HttpMethod.Get, "SiteTypes/" + other + "/IsPrefixValid?prefix=a%20b", Requester));

            // Delete: the known refusals answer 400.
            Assert.StartsWith("400", Assert.Throws<HttpRequestException>(() => Call(HttpMethod.Delete, "SiteTypes/" + (instance.Id + 1000) + "/" + other, Admin)).Message);
            // Both a site type under the wrong instance and an unknown type ID answer 400.
            Assert.StartsWith("400", Assert.Throws<HttpRequestException>(() => Call(HttpMethod.Delete, "SiteTypes/" + instance.Id + "/999999", Admin)).Message);
            Call(HttpMethod.Delete, "SiteTypes/" + instance.Id + "/" + other, Admin);
            // Only the first site type is left after the delete.
            Assert.Equal(id, (int)Call(HttpMethod.Get, "SiteTypes/" + instance.Id, Requester).Single()["Id"]);
        }

        [Fact]
        public void SitesAreRequestedCreatedInSharePointAndTheirRolesAndMetadataKept()
        {
            var instance = Instance(Admin);
            var bobId = PrincipalId(Requester);
            var carlId = PrincipalId(Carl);
            PrincipalId(Dora);
            // The sponsor needs a principal row. It holds no role here, yet it may run the resync
            // below.
            PrincipalId("sponsor@contoso.com");
            var sharePoint = Ioc.Resolve<ISharePointSiteManager>();
            Call(HttpMethod.Post, "Instances/" + instance.Id + "/SiteCreationPermissions", Admin, new[] { new { PrincipalID = bobId } });
            var siteTypeId = (int)Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/Create", Admin, "Project")["Id"];
            // Owners can edit roles and metadata, and Members starts with a default principal.
            var owners = (int)Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/" + siteTypeId + "/Roles", Admin, new { Name = "Owners", SharePointGroup = "Owners", CanEditRoles = true, CanEditMetadata = true })["Id"];
            var members = (int)Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/" + siteTypeId + "/Roles", Admin, new { Name = "Members", SharePointGroup = "Members", DefaultPrincipals = new[] { new { PrincipalID = carlId } } })["Id"];
            Call(HttpMethod.Post, "SiteTypes/" + siteTypeId + "/Metadata", Admin, new { Name = "Budget", Type = "number" });
            // The type isn't ready for creation until it has a repository setting.
            Assert.False((bool)Call(HttpMethod.Get, "Sites/" + instance.Id + "/NewSiteForm", Requester)["SiteTypes"].Single()["IsReadyForCreation"]);
            var prefix = "i" + instance.Id + "-";
            Call(HttpMethod.Post, "SiteTypes/" + instance.Id + "/" + siteTypeId + "/RepositorySetting", Admin, new { RepositoryUrl = "https://contoso.sharepoint.com/sites/", Template = "STS#3", Prefix = prefix });
            Assert.True((bool)Call(HttpMethod.Get, "Sites/" + instance.Id + "/NewSiteForm", Requester)["SiteTypes"].Single()["IsReadyForCreation"]);

            // Request: refused without the right to create; created at once in SharePoint without approval.
            var request = new { SiteTypeId = siteTypeId, SiteName = "Ærø Harbour", Metadata = new[] { new { MetadataDefinition = new { Name = "Budget" }, Value = "100" } } };
            Assert.Contains("UnauthorizedAccessException", Assert.Throws<HttpRequestException>(() => Call(HttpMethod.Post, "Sites", Dora, request)).Message);
            var site = Call(HttpMethod.Post, "Sites", Requester, request);
            // The URL is the repository plus the prefix plus the site name with spaces dropped and
            // Æ and ø written as "Ae" and "oe". For example, instance 7 gives
            // .../sites/i7-AeroeHarbour.
            var url = "https://contoso.sharepoint.com/sites/" + prefix + "AeroeHarbour";
            Assert.Equal(url, (string)site["Url"]);
            Assert.Equal(1, (int)site["Status"]);
            Assert.True(sharePoint.DoesSharePointSiteExist(url));
            // The requester lands in the SharePoint Owners group and the default principal lands
            // in Members.
            Assert.Equal(new[] { Requester }, sharePoint.GetGroupMembers(url, "Owners"));
            Assert.Equal(new[] { Carl }, sharePoint.GetGroupMembers(url, "Members"));
            // Routes about one site take its SharePoint web ID, not its database ID.
            var webId = (string)site["SharePointWebId"];

            // Who sees it: its role holders and the instance administrators.
            Assert.Equal(url, (string)Call(HttpMethod.Get, "Sites/" + instance.Id, Requester).Single()["Url"]);
            // The site is listed to its role holders and to the instance administrator, but not to
            // the user with no role.
            Assert.Single(Call(HttpMethod.Get, "Sites/" + instance.Id, Admin));
            Assert.Empty(Call(HttpMethod.Get, "Sites/" + instance.Id, Dora));

            // Roles: a role editor adds and removes a user; the SharePoint group and the cached site list follow.
            var roles = Call(HttpMethod.Get, "Sites/" + webId + "/UserRoles?spHostUrl=x", Requester);
            Assert.True((bool)roles["CurrentUserCanEditRoles"]);
            Assert.Equal(Carl, (string)roles["SiteRoles"].Single(r => (int)r["Id"] == members)["Principals"].Single()["LoginName"]);
            Assert.False((bool)Call(HttpMethod.Get, "Sites/" + webId + "/UserRoles?spHostUrl=x", Dora)["CurrentUserCanEditRoles"]);
            // A user without role-editing rights gets a success status here, yet nothing changes.
            // The next line shows the site still isn't listed for that user.
            Call(HttpMethod.Post, "Sites/" + webId + "/Roles/" + members + "/AddUser", Dora, new { LoginName = Dora });
            Assert.Empty(Call(HttpMethod.Get, "Sites/" + instance.Id, Dora));
            Call(HttpMethod.Post, "Sites/" + webId + "/Roles/" + members + "/AddUser", Requester, new { LoginName = Dora });
            // A role editor's change reaches both the SharePoint group and the user's site list.
            Assert.Equal(new[] { Carl, Dora }, sharePoint.GetGroupMembers(url, "Members").OrderBy(m => m));
            Assert.Single(Call(HttpMethod.Get, "Sites/" + instance.Id, Dora));
            Call(HttpMethod.Post, "Sites/" + webId + "/Roles/" + members + "/RemoveUsers", Requester, new { Id = carlId });
            Assert.Equal(new[] { Dora }, sharePoint.GetGroupMembers(url, "Members"));
            // With applyToWeb=false only the role changes and the Owners group stays as it was.
            // The resync further down adds this user to Owners.
            Call(HttpMethod.Post, "Sites/" + webId + "/Roles/" + owners + "/AddUser?applyToWeb=false", Requester, new { LoginName = Carl });
            Assert.Equal(new[] { Requester }, sharePoint.GetGroupMembers(url, "Owners"));

            // Metadata: read by all, saved by who may edit it.
            var metadata = Call(HttpMethod.Get, "Sites/" + webId + "/Metadata", Dora);
            // Any user may read the metadata, but only a role with CanEditMetadata may save it.
            Assert.Equal("Ærø Harbour", (string)metadata["SiteName"]);
            Assert.False((bool)metadata["CurrentUserCanEditMetadata"]);
            var budget = metadata["SiteMetadata"].Single();
            Assert.Equal("100", (string)budget["Value"]);
            var change = new[] { new { MetadataDefinition = new { Id = (int)budget["MetadataDefinition"]["Id"] }, Value = "250" } };
            // A refused save answers false rather than an error status.
            Assert.False((bool)Call(HttpMethod.Post, "Sites/" + webId + "/Metadata", Dora, change));
            Assert.True((bool)Call(HttpMethod.Post, "Sites/" + webId + "/Metadata", Requester, change));
            Assert.Equal("250", (string)Call(HttpMethod.Get, "Sites/" + webId + "/Metadata", Dora)["SiteMetadata"].Single()["Value"]);

            // Resync of the SharePoint groups: refused to others than sponsors and administrators; a dry run changes nothing.
            sharePoint.RemoveFromGroup(url, "Owners", Requester);
            // The raw Send is used because Call would throw. The requester is neither sponsor nor
            // administrator, so the answer is 403.
            Assert.Equal(System.Net.HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Get, "api/meldevia/BusinessApp/Instances/" + instance.Id + "/resyncRights", Requester).StatusCode);
            // Without commit the resync only reports the changes it would make, as lines like
            // "url: add user to group", and the group stays empty.
            Assert.Contains(url + ": add " + Requester + " to Owners", (string)Call(HttpMethod.Get, "Instances/" + instance.Id + "/resyncRights", "sponsor@contoso.com"));
            Assert.Empty(sharePoint.GetGroupMembers(url, "Owners"));
            Call(HttpMethod.Get, "Instances/" + instance.Id + "/resyncRights?commit=true", "sponsor@contoso.com");
            // Committing restores the requester and also adds the Owners role holder that was
            // added with applyToWeb=false.
            Assert.Equal(new[] { Requester, Carl }, sharePoint.GetGroupMembers(url, "Owners").OrderBy(m => m));

            // With approval the request waits; a record whose SharePoint site is gone is deleted on request.
            Call(HttpMethod.Post, "SiteTypes/" + siteTypeId + "/Update", Admin, new { Name = "Project", ApprovalEnabled = true });
            // With approval enabled, the new request is saved but not created.
            var waiting = Call(HttpMethod.Post, "Sites", Requester, new { SiteTypeId = siteTypeId, SiteName = "Later" });
            Assert.Equal(0, (int)waiting["Status"]);
            // The SharePoint site at this URL still exists, so the call answers true and the
            // requester's list still shows a single site.
            Assert.True((bool)Call(HttpMethod.Post, "Sites/DeleteIfSiteNotExists", Requester, url));
            Assert.Single(Call(HttpMethod.Get, "Sites/" + instance.Id, Requester));
            int goneId;
            using (var db = new MeldeviaContainer())
            {
                // The record is written straight into the database with a URL that has no
                // SharePoint site.
                var gone = db.BA_Site.Add(new BA_Site { SiteTypeId = siteTypeId, Name = "Gone", Url = url + "-gone", Status = SiteStatus.Created, Created = DateTime.Now });
                db.SaveChanges();
                goneId = gone.Id;
            }

            Assert.Contains("UnauthorizedAccessException", Assert.Throws<HttpRequestException>(() => Call(HttpMethod.Post, "Sites/DeleteIfSiteNotExists", Requester, url + "-gone")).Message);
            // The administrator's call answers false and the record is deleted, while the
            // requester is refused.
            Assert.False((bool)Call(HttpMethod.Post, "Sites/DeleteIfSiteNotExists", Admin, url + "-gone"));
            using (var db = new MeldeviaContainer())
            {
                Assert.Null(db.BA_Site.Find(goneId));
            }

            // The site type still has sites, so deleting it answers 400.
            Assert.StartsWith("400", Assert.Throws<HttpRequestException>(() => Call(HttpMethod.Delete, "SiteTypes/" + instance.Id + "/" + siteTypeId, Admin)).Message);
        }

        [Fact]
        public void ARolesGroupIsTheWebsOwnAmongTheSiteCollectionsGroups()
        {
            // The site collection's groups: "Harbour Members" of its root web first, then "North Members" of its subsite North.
            var sharePoint = Ioc.Resolve<ISharePointSiteManager>();
            const string north = "https://contoso.sharepoint.com/sites/harbour/north";
            // "Members" on the subsite URL lands in the subsite's own group, North Members. The
            // root web's Harbour Members group stays untouched, and removal works the same way.
            sharePoint.AddToGroup(north, "Members", Dora);
            Assert.Equal(new[] { Dora }, sharePoint.GetGroupMembers(north, "North Members"));
            Assert.Empty(sharePoint.GetGroupMembers(north, "Harbour Members"));
            sharePoint.RemoveFromGroup(north, "Members", Dora);
            Assert.Empty(sharePoint.GetGroupMembers(north, "North Members"));
        }
    }
}
