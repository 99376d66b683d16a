/*
 * Drives the modern-site endpoints through BusinessAppData's Call helper, then reads the resulting
 * Office 365 group, Team and Teams apps back through the container's GraphService, which talks to
 * the CloudStandInServer started for each test instance. CreateModernSite builds the whole fixture
 * in a fixed order: instance, creation permission, site type, four roles, repository settings with
 * group and Team turned on, and finally the site. It stores the ids that Role, Add, Remove, Owners
 * and Members depend on, so it must run before any of them. The later tests call CreateGroup,
 * CreateTeam, paging, error mapping and app publishing directly.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Briretro.BLL.IoC;
using Briretro.DAL.EF.DAL;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph.Apps;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph.Features;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using Meldevia.CloudStandIn;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using static Meldevia.Tests.BusinessAppData;

namespace Meldevia.Tests
{
    // Modern sites: their Office 365 group and Team in the cloud stand-in, and the group's owners and members following the roles.
    public class Office365GroupTests : IDisposable
    {
        /// <summary>
        /// Login names used as principals; the site is created as Requester, which is why the first
        /// test finds Requester as the group's only owner.
        /// </summary>
        private const string Admin = "anna@contoso.com", Requester = "bob@contoso.com", Carl = "carl@contoso.com", Dora = "dora@contoso.com", Erik = "erik@contoso.com";
        /// <summary>
        /// Used both as a Graph group id and, through Guid.Parse, as the group id of an AzureGroup
        /// principal, so it must stay a valid GUID string naming the same group in the data file.
        /// </summary>
        private const string FieldCrew = "6a1d0c52-0000-4000-8000-000000000001";
        /// <summary>
        /// xUnit builds a new class instance for each test, so every test starts its own server
        /// here and Dispose stops it again.
        /// </summary>
        private readonly CloudStandInServer _cloud = BusinessAppData.Start();
        private readonly GraphService _graph = Ioc.Resolve<GraphService>();
        /// <summary>
        /// Filled in by CreateModernSite; tests that skip it never use these ids.
        /// </summary>
        private int _instanceId, _siteTypeId, _owners, _members, _leads, _readers;
        /// <summary>
        /// _webId addresses the site in the Sites/... paths and _groupId the group in Graph; both
        /// are read from the site creation response.
        /// </summary>
        private string _webId, _groupId;

        public void Dispose()
        {
            _cloud.Stop();
            // TenantFile is set through the type name, so it is static; clearing it keeps one
            // test's value from carrying over into the next.
            SharePointStandIn.TenantFile = null;
        }

        // A site of a type with an Office 365 group and a Team; roles Owners (owners), Members (members, Carl by default),
        // Leads (owners and members) and Readers (neither).
        private void CreateModernSite()
        {
            var instance = Instance(Admin);
            _instanceId = instance.Id;
            // The id returned for Dora is not kept here; it is looked up again with PrincipalId
            // when she is removed from Members.
            PrincipalId(Dora);
            // Grants Requester site creation in the instance, ahead of the Sites POST below, which
            // is made as Requester.
            Call(HttpMethod.Post, "Instances/" + _instanceId + "/SiteCreationPermissions", Admin, new[] { new { PrincipalID = PrincipalId(Requester) } });
            _siteTypeId = (int)Call(HttpMethod.Post, "SiteTypes/" + _instanceId + "/Create", Admin, "Team site")["Id"];
            // Owners gives only group ownership, Members only membership (with Carl by default),
            // Leads both and Readers neither; the keep-or-leave cases in the second test depend on
            // exactly these flags.
            _owners = Role(new { Name = "Owners", SharePointGroup = "Owners", IsModernSiteOwners = true, CanEditRoles = true });
            _members = Role(new { Name = "Members", SharePointGroup = "Members", IsModernSiteMembers = true, DefaultPrincipals = new[] { new { PrincipalID = PrincipalId(Carl) } } });
            _leads = Role(new { Name = "Leads", IsModernSiteOwners = true, IsModernSiteMembers = true });
            _readers = Role(new { Name = "Readers", SharePointGroup = "Visitors" });
            // Turns on group and Team creation and a private group; the Prefix becomes the front
            // of the group's mail nickname, as the first test checks.
            Call(HttpMethod.Post, "SiteTypes/" + _instanceId + "/" + _siteTypeId + "/RepositorySetting", Admin,
                new { RepositoryUrl = "https://contoso.sharepoint.com/sites", Template = "GROUP#0", Prefix = "t" + _instanceId + "-", CreateO365Group = true, CreateTeam = true, IsPrivate = true });
            var site = Call(HttpMethod.Post, "Sites", Requester, new { SiteTypeId = _siteTypeId, SiteName = "Harbour works" });
            _webId = (string)site["SharePointWebId"];
            _groupId = (string)site["O365GroupId"];
        }

        /// <summary>
        /// Posts a role definition to the site type and returns its Id; the second test also posts
        /// an existing Id through this helper to switch the Readers role's group flag on and off.
        /// </summary>
        private int Role(object role)
        {
            return (int)Call(HttpMethod.Post, "SiteTypes/" + _instanceId + "/" + _siteTypeId + "/Roles", Admin, role)["Id"];
        }

        /// <summary>
        /// principal has either a LoginName or an Id; both shapes are used below.
        /// </summary>
        private void Add(int roleId, object principal)
        {
            Call(HttpMethod.Post, "Sites/" + _webId + "/Roles/" + roleId + "/AddUser", Requester, principal);
        }

        private void Remove(int roleId, int principalId)
        {
            Call(HttpMethod.Post, "Sites/" + _webId + "/Roles/" + roleId + "/RemoveUsers", Requester, new { Id = principalId });
        }

        /// <summary>
        /// Sorted so that assertions can compare exact arrays whatever order Graph returns; .Result
        /// blocks the test thread on the async call.
        /// </summary>
        private string[] Owners()
        {
            return _graph.Groups.ListOwnersAsync(_groupId).Result.Select(u => u.UserPrincipalName).OrderBy(u => u).ToArray();
        }

        private string[] Members()
        {
            return _graph.Groups.ListMembersAsync(_groupId).Result.Select(u => u.UserPrincipalName).OrderBy(u => u).ToArray();
        }

        [Fact]
        public void AModernSiteGetsAGroupAndTeamThatFollowItsRoles()
        {
            CreateModernSite();
            var group = _graph.Groups.GetGroupAsync(_groupId).Result;
            Assert.Equal("Harbour works", group.DisplayName);
            // Nickname example: for instance 5 the expected value is "t5-Harbourworks", the prefix
            // followed by the site name without its space.
            Assert.Equal("t" + _instanceId + "-Harbourworks", group.MailNickname);
            Assert.Equal("Private", group.Visibility);
            Assert.Equal(_groupId, _graph.Teams.GetTeamAsync(_groupId).Result.Id);
            // Only Requester owns the group and only Carl, the Members role's default principal,
            // is a member; no role has added anyone else yet.
            Assert.Equal(new[] { Requester }, Owners());
            Assert.Equal(new[] { Carl }, Members());

            Add(_members, new { LoginName = Dora });
            Assert.Equal(new[] { Carl, Dora }, Members());
            Remove(_members, PrincipalId(Dora));
            Assert.Equal(new[] { Carl }, Members());
        }

        [Fact]
        public void OwnersAndMembersLeaveTheGroupOnlyWhenNoOtherRoleKeepsThem()
        {
            CreateModernSite();
            var erik = PrincipalId(Erik);

            // A role of owners and members: removed from it, the user leaves both lists.
            Add(_leads, new { LoginName = Erik });
            Assert.Contains(Erik, Owners());
            Assert.Contains(Erik, Members());
            Remove(_leads, erik);
            Assert.DoesNotContain(Erik, Owners());
            Assert.DoesNotContain(Erik, Members());

            // An owner who still has a member role stays a member.
            Add(_owners, new { LoginName = Erik });
            Add(_members, new { LoginName = Erik });
            Remove(_owners, erik);
            Assert.DoesNotContain(Erik, Owners());
            Assert.Contains(Erik, Members());

            // Another owner role keeps the user an owner.
            Add(_owners, new { LoginName = Erik });
            Add(_leads, new { LoginName = Erik });
            // Erik is now out of Owners and Members, but Leads still gives him both places, so he
            // stays an owner and a member.
            Remove(_owners, erik);
            Remove(_members, erik);
            Assert.Contains(Erik, Owners());
            Assert.Contains(Erik, Members());

            // A role that becomes one of members brings its principals into the group, and takes them out again.
            Add(_readers, new { LoginName = Dora });
            Assert.DoesNotContain(Dora, Members());
            // Dora was added to Readers while it had no group flag, so she only joins the group
            // once the role itself is updated with IsModernSiteMembers.
            Role(new { Id = _readers, Name = "Readers", SharePointGroup = "Visitors", IsModernSiteMembers = true });
            Assert.Contains(Dora, Members());
            // Posting the role again without the flag takes its principals out of the group.
            Role(new { Id = _readers, Name = "Readers", SharePointGroup = "Visitors" });
            Assert.DoesNotContain(Dora, Members());
        }

        [Fact]
        public void AzureGroupsInARoleAreExpandedToTheirUsers()
        {
            CreateModernSite();
            var gina = PrincipalId("gina@contoso.com");
            // The extra arguments give this principal the AzureGroup type, FieldCrew's id and the
            // ids of frank and gina; the next assertion shows adding it brings both users into the
            // group.
            var crew = PrincipalId("c:0t.c|tenant|" + FieldCrew, PrincipalType.AzureGroup, Guid.Parse(FieldCrew), PrincipalId("frank@contoso.com"), gina);
            Add(_members, new { Id = crew });
            Assert.Equal(new[] { Carl, "frank@contoso.com", "gina@contoso.com" }, Members());
            // Gina also gets the Leads role directly, so removing the Azure group from Members
            // takes out only frank.
            Add(_leads, new { Id = gina });
            Remove(_members, crew);
            Assert.Equal(new[] { Carl, "gina@contoso.com" }, Members());
        }

        [Fact]
        public void AGroupIsCreatedWithTheNextFreeNicknameWithinTenTries()
        {
            TestProgram.Start();
            var createGroup = Ioc.Resolve<CreateGroup>();
            // The nickname "re try" comes back as "retry_2": the space is dropped and a numbered
            // suffix is added when the plain nickname cannot be used.
            Assert.Equal("retry_2", createGroup.CreateGroupAsync("Retry", "re try", false).Result.MailNickname);
            // For "full" no try succeeds; the message names the nickname and the last try,
            // numbered 9, so tries 0 through 9 make the ten the test name speaks of.
            var failed = Assert.Throws<AggregateException>(() => createGroup.CreateGroupAsync("Full", "full", false).Result).InnerException;
            Assert.StartsWith("Failed to create group with mail nickname 'full'", failed.Message);
            Assert.Contains("Creation retry 9 error", failed.Message);
        }

        [Fact]
        public void ATeamRefusedWithForbiddenIsTriedAgainLater()
        {
            const string group = "6a1d0c52-0000-4000-8000-000000000004";
            var createTeam = Ioc.Resolve<CreateTeam>();
            // A random id names no group, so the call fails with a GraphException carrying
            // NotFound, wrapped in the AggregateException from .Result.
            var notFound = Assert.Throws<AggregateException>(() => createTeam.CreateTeamAsync(Guid.NewGuid().ToString(), "None").Result).InnerException;
            Assert.Equal(System.Net.HttpStatusCode.NotFound, ((GraphException)notFound).StatusCode);

            // The group has no owner yet: Graph answers 403 until one is added, and the next try after 5 s succeeds.
            var team = Task.Run(() => createTeam.CreateTeamAsync(group, "No owner yet"));
            // One second is shorter than the 5 s wait, so the task must still be pending while the
            // group has no owner.
            Thread.Sleep(1000);
            Assert.False(team.IsCompleted);
            // Adding Admin as owner lets the next try succeed; team.Result then blocks until it
            // does.
            _graph.Groups.AddOwnerAsync(group, _graph.Users.GetUserByUserPrincipalNameAsync(Admin).Result).Wait();
            Assert.Equal(group, team.Result.Id);
        }

        [Fact]
        public void OwnersAndMembersOverSeveralPagesAreAllListed()
        {
            // The stand-in again, with pages of one and Field crew's two members as its owners too.
            var data = JObject.Parse(System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "BusinessAppCloud.json")));
            // A page size of 1 forces each two-entry list to be read over two pages, so a client
            // that stops after the first page would return one user.
            data["pageSize"] = 1;
            // Copying the members array to owners makes the owner list span two pages as well.
            data["groups"][0]["owners"] = data["groups"][0]["members"];
            var file = Path.Combine(TestProgram.DataFolder, "paged-cloud.json");
            System.IO.File.WriteAllText(file, data.ToString());
            _cloud.Stop();
            // The server is restarted on the port from GraphBaseUrl, so GraphService keeps its
            // address and only the data file changes.
            _cloud.Start(new Uri(ConfigurationManager.AppSettings["GraphBaseUrl"]).Port, file);
            var crew = new[] { "frank@contoso.com", "gina@contoso.com" };
            Assert.Equal(crew, _graph.Groups.ListMembersAsync(FieldCrew).Result.Select(u => u.UserPrincipalName).OrderBy(u => u));
            Assert.Equal(crew, _graph.Groups.ListOwnersAsync(FieldCrew).Result.Select(u => u.UserPrincipalName).OrderBy(u => u));
        }

        [Fact]
        public void AGatewayErrorWithoutGraphsErrorBodyIsAGraphException()
        {
            _graph.Groups.GetGroupAsync(FieldCrew).Wait();
            _cloud.Stop();
            using (var gateway = new HttpListener())
            {
                // A gateway in Graph's place answers 502 with an empty body, then with a page of its own.
                var bodies = new Queue<string>(new[] { "", "<html><body>502 Bad Gateway</body></html>" });
                gateway.Prefixes.Add(ConfigurationManager.AppSettings["GraphBaseUrl"] + "/");
                gateway.Start();
                Task.Run(() =>
                {
                    // The loop serves exactly two requests, one for each call below, and then
                    // ends.
                    while (bodies.Count > 0)
                    {
                        var response = gateway.GetContext().Response;
                        var body = Encoding.UTF8.GetBytes(bodies.Dequeue());
                        response.StatusCode = 502;
                        response.OutputStream.Write(body, 0, body.Length);
                        response.Close();
                    }
                });
                // GetGroupAsync meets the empty body and DeleteAsync the HTML page; both must
                // still surface as a GraphException with BadGateway.
                var typed = Assert.IsType<GraphException>(Assert.Throws<AggregateException>(() => _graph.Groups.GetGroupAsync(FieldCrew).Result).InnerException);
                Assert.Equal(HttpStatusCode.BadGateway, typed.StatusCode);
                var plain = Assert.IsType<GraphException>(Assert.Throws<AggregateException>(() => _graph.Groups.DeleteAsync(FieldCrew).Wait()).InnerException);
                Assert.Equal(HttpStatusCode.BadGateway, plain.StatusCode);
            }
        }

        [Fact]
        public void TeamsAppsArePublishedFromAPackageFolderUpdatedAndDeleted()
        {
            var folder = Path.Combine(TestProgram.DataFolder, "teamsapp");
            Directory.CreateDirectory(folder);
            var externalId = Guid.NewGuid().ToString();
            // Rewrites manifest.json with the given version and zips the folder again; the fixed
            // externalId ties both packages to one app.
            Func<string, MemoryStream> package = version =>
            {
                System.IO.File.WriteAllText(Path.Combine(folder, "manifest.json"), "{\"id\":\"" + externalId + "\",\"version\":\"" + version + "\",\"name\":{\"short\":\"Meldevia " + version + "\"}}");
                return new AppPackageBuilder().BuildZipFileMemoryStream(folder);
            };

            _graph.Apps.PublishAsync(package("1.0")).Wait();
            // The app is found by the externalId from its manifest, since the Id assigned on
            // publishing is not known before this call.
            var app = _graph.Apps.ListAppsAsync(true).Result.Single(a => a.ExternalId == externalId);
            Assert.Equal("Meldevia 1.0", app.DisplayName);
            _graph.Apps.UpdateAppAsync(app.Id, package("1.1")).Wait();
            Assert.Equal("Meldevia 1.1", _graph.Apps.GetAppAsync(app.Id).Result.DisplayName);
            _graph.Apps.DeleteAppAsync(app.Id).Wait();
            // After deletion GetAppAsync returns null rather than throwing.
            Assert.Null(_graph.Apps.GetAppAsync(app.Id).Result);
        }
    }
}
