/*
 * Tests how principals are handled: ensuring database rows for users and groups, directory
 * searches, the signed-in user's endpoints, audiences, and the AD name and group synchronizers,
 * all against a local Graph server. xUnit builds a new instance for each test, so the constructor
 * starts the host, restarts the directory server from its data file, and clears cached principals
 * each time. Helpers write rows directly through MeldeviaContainer (User, Group), read them back
 * (Row, GroupRow, MemberIds), and change the directory through GraphCall. Assertions can therefore
 * compare what the API or a synchronizer did against both the database and the directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Briretro.BLL.ADSync;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.Services;
using Briretro.DAL.EF.DAL;
using Meldevia.CloudStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    // Principals over the cloud stand-in (Graph, Azure AD) started on port 18050 with Data/directory.json, fresh for each test.
    public class PrincipalsTests : IDisposable
    {
        /// <summary>
        /// Route prefix; tests append the action name and any query.
        /// </summary>
        private const string Api = "api/meldevia/365/principals/";
        /// <summary>
        /// Must match the port passed to _cloud.Start in the constructor.
        /// </summary>
        private const string Graph = "http://127.0.0.1:18050/v1.0/";
        private const string Ingrid = "ingrid.berg@contoso.com", Oskar = "oskar.lund@contoso.com", Maja = "maja.holm@contoso.com", Nils = "nils.dahl@contoso.com";
        /// <summary>
        /// Guest user principal names in the directory's external form.
        /// </summary>
        private const string Kim = "kim_outlook.com#EXT#@contoso.onmicrosoft.com", Lee = "lee_example.com#EXT#@contoso.onmicrosoft.com";
        /// <summary>
        /// Directory object ids from the data file, compared with ADId values and used to address
        /// Graph calls.
        /// </summary>
        private static readonly Guid IngridId = Guid.Parse("a0000000-0000-4000-8000-000000000001"), OskarId = Guid.Parse("a0000000-0000-4000-8000-000000000002");
        private static readonly Guid MajaId = Guid.Parse("a0000000-0000-4000-8000-000000000003"), NilsId = Guid.Parse("a0000000-0000-4000-8000-000000000004");
        private static readonly Guid SalesId = Guid.Parse("b0000000-0000-4000-8000-000000000001"), NordicId = Guid.Parse("b0000000-0000-4000-8000-000000000002");
        private readonly CloudStandInServer _cloud = new CloudStandInServer();

        public PrincipalsTests()
        {
            TestProgram.Start();
            _cloud.Start(18050, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "directory.json"));
            // Helpers change rows behind the manager's back, so a principal cached by an earlier
            // test could otherwise hide those changes.
            Ioc.Resolve<ICacheManager>().RemoveAll("Principal");
        }

        public void Dispose()
        {
            // Stopping frees port 18050 for the next test's server.
            _cloud.Stop();
        }

        [Fact]
        public void EnsureAnswersTheDatabasePrincipalOfAUserOrAnId()
        {
            var ingrid = User(Ingrid, "Ingrid Berg");

            // The answer wraps the row in "principal"; Type 1 is how a user row serializes.
            var one = JObject.Parse(TestProgram.Send(HttpMethod.Post, Api + "ensure", Ingrid, "{\"LoginName\":\"" + Ingrid + "\"}").Read());
            Assert.Equal(ingrid, (int)one["principal"]["PrincipalID"]);
            Assert.Equal(1, (int)one["principal"]["Type"]);

            // Row 1 is the Everybody principal, which no helper here creates.
            var everybody = JObject.Parse(TestProgram.Send(HttpMethod.Post, Api + "ensure", Ingrid, "{\"PrincipalID\":1}").Read());
            Assert.Equal("Everybody", (string)everybody["principal"]["DisplayName"]);
        }

        [Fact]
        public void EnsureManyAnswersEachPrincipal()
        {
            var ingrid = User(Ingrid, "Ingrid Berg");
            var oskar = User(Oskar, "Oskar Lund");

            var many = JObject.Parse(TestProgram.Send(HttpMethod.Post, Api + "ensureMany", Ingrid, "[{\"LoginName\":\"" + Ingrid + "\"},{\"LoginName\":\"" + Oskar + "\"}]").Read());
            // Principals come back in request order.
            Assert.Equal(new[] { ingrid, oskar }, many["principals"].Select(p => (int)p["PrincipalID"]));
        }

        [Fact]
        public void FirstSignInAndEnsureCreateThePrincipalsOfDirectoryUsersNotInTheDatabase()
        {
            // NewLogin gives each directory user a fresh login, so no database row matches it yet.
            string maja = NewLogin(MajaId), oskar = NewLogin(OskarId), nils = NewLogin(NilsId);
            var nordic = Group(NordicId, "Nordic Team", PrincipalType.Group);

            // The first me call builds the row from the directory, taking the display name and
            // ADId from the directory user.
            var me = JObject.Parse(TestProgram.Send(HttpMethod.Get, Api + "me", maja).Read());
            var id = (int)me["PrincipalID"];
            Assert.Equal(new object[] { "Maja Holm", id, MajaId }, new object[] { (string)me["DisplayName"], Row(maja).PrincipalID, Row(maja).ADId });
            Assert.Contains(id, MemberIds(nordic));   // the new user's groups
            Ioc.Resolve<ICacheManager>().RemoveAll("Principal");
            // Once the cache is cleared, a second me call finds the same row instead of creating
            // another.
            Assert.Equal(id, (int)JObject.Parse(TestProgram.Send(HttpMethod.Get, Api + "me", maja).Read())["PrincipalID"]);

            // Ensure by a login known only to the directory creates that row too, and so does
            // ensureMany, keeping request order.
            var one = JObject.Parse(TestProgram.Send(HttpMethod.Post, Api + "ensure", Ingrid, "{\"LoginName\":\"" + oskar + "\"}").Read());
            Assert.Equal(Row(oskar).PrincipalID, (int)one["principal"]["PrincipalID"]);
            var many = JObject.Parse(TestProgram.Send(HttpMethod.Post, Api + "ensureMany", Ingrid, "[{\"LoginName\":\"" + nils + "\"},{\"LoginName\":\"" + oskar + "\"}]").Read());
            Assert.Equal(new[] { Row(nils).PrincipalID, Row(oskar).PrincipalID }, many["principals"].Select(p => (int)p["PrincipalID"]));
        }

        [Fact]
        public void EnsureCreatesAGroupPrincipalOnceAndThenFindsIt()
        {
            // A new id ensures no row exists for this group yet.
            var groupId = Guid.NewGuid();
            var json = "{\"Type\":2,\"GroupId\":\"" + groupId + "\",\"DisplayName\":\"Project group\"}";

            // Created; the sync of the new group then ends at the (SqlConnection) cast for SqlBulkCopy.
            var error = TestProgram.Send(HttpMethod.Post, Api + "ensure", Ingrid, json).Read();
            Assert.Contains("InvalidCastException", error);
            Assert.Contains("PrincipalSyncronizer.Syncronize", error);
            using (var db = new MeldeviaContainer())
            {
                var created = db.Principal.Single(p => p.GroupId == groupId);
                Assert.Equal(new object[] { PrincipalType.Group, "Project group", groupId }, new object[] { created.Type, created.DisplayName, created.ADId });
                // The second ensure finds the row committed by the first; the Single below
                // confirms no duplicate was added.
                Assert.Equal(created.PrincipalID, (int)JObject.Parse(TestProgram.Send(HttpMethod.Post, Api + "ensure", Ingrid, json).Read())["principal"]["PrincipalID"]);
                Assert.Single(db.Principal.Where(p => p.GroupId == groupId));
            }
        }

        [Fact]
        public void EnsureClaimGroupsMakesTheUserAMemberOfExactlyTheClaimedGroups()
        {
            var login = NewLogin(NilsId);
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            var sync = Ioc.Resolve<PrincipalSyncronizer>();

            // Unknown claim group ids get group rows, and the user becomes a member of each.
            sync.EnsureClaimGroups(login, new List<Guid> { first, second });
            var user = Row(login).PrincipalID;
            Assert.Equal(new[] { user }, MemberIds(GroupRow(first)));
            Assert.Equal(new[] { user }, MemberIds(GroupRow(second)));

            // The list is the full set of claims: dropping the first id removes that membership
            // while the user row is reused.
            sync.EnsureClaimGroups(login, new List<Guid> { second });
            Assert.Empty(MemberIds(GroupRow(first)));
            Assert.Equal(new[] { user }, MemberIds(GroupRow(second)));
            Assert.Equal(user, Row(login).PrincipalID);

            // An empty list removes every claim membership.
            sync.EnsureClaimGroups(login, new List<Guid>());
            Assert.Empty(MemberIds(GroupRow(second)));
        }

        [Fact]
        public void SyncronizeUsersGroupsAddsTheMissingMembershipsOnly()
        {
            var maja = User(Maja, "Maja Holm");
            var nordic = Group(NordicId, "Nordic Team", PrincipalType.Group, maja);
            var sales = Group(SalesId, "Sales", PrincipalType.Group);

            // The existing membership is not doubled (MemberIds is exactly one id) and the missing
            // one is added.
            Ioc.Resolve<PrincipalSyncronizer>().SyncronizeUsersGroups(Maja);

            Assert.Equal(new[] { maja }, MemberIds(nordic));
            Assert.Equal(new[] { maja }, MemberIds(sales));
        }

        [Fact]
        public void PrincipalsByIdFollowSavesAndForgets()
        {
            var manager = Ioc.Resolve<IPrincipalManager>();
            var login = NewLogin(OskarId);
            var id = User(login, "Oskar Lund");
            Assert.Equal("Oskar Lund", manager.GetPrincipalById(id).DisplayName);

            // Saving by PrincipalID updates the same row, and the read after it sees the new name.
            manager.SavePrincipal(new PrincipalDto { PrincipalID = id, Type = PrincipalType.User, LoginName = login, DisplayName = "Oskar L.", LanguageTag = "en-us" });
            Assert.Equal("Oskar L.", manager.GetPrincipalById(id).DisplayName);

            // forgetUser by an admin answers true and removes the row, so the lookup by id then
            // returns null.
            Assert.Equal("true", TestProgram.Send(HttpMethod.Post, Api + "forgetUser", "admin@contoso.com", "{\"LoginName\":\"" + login + "\"}").Read());
            Assert.Null(manager.GetPrincipalById(id));
            // An empty id array gives an empty result.
            Assert.Empty(manager.GetPrincipalByIds(new int[0]));
        }

        [Fact]
        public void SearchUsersFindsDirectoryUsersAndFiltersExternals()
        {
            // The parenthesised form passes the term alone, with internals and externals both
            // included; the expected arrays also fix the order of results.
            Assert.Equal(new[] { Oskar, Kim, Lee }, Logins(Api + "searchUsers('o')"));
            Assert.Equal(new[] { Oskar }, Logins(Api + "searchUsers?searchTerm=o&includeExternals=false"));
            Assert.Equal(new[] { Kim, Lee }, Logins(Api + "searchUsers?searchTerm=o&includeInternals=false"));
            // An empty term answers an empty JSON array.
            Assert.Equal("[]", TestProgram.Send(HttpMethod.Get, Api + "searchUsers?searchTerm=", Ingrid).Read());
        }

        [Fact]
        public void SearchGroupsFindsDirectoryGroupsAndOnRequestAudiences()
        {
            // This audience matches the search term but is only listed when audiences are
            // requested.
            Group(Guid.NewGuid(), "Nordic readers", PrincipalType.Audience);

            // Matching ignores case, since 'nordic' finds "Nordic Team"; the plain search returns
            // only the directory group, Type 2.
            var groups = JArray.Parse(TestProgram.Send(HttpMethod.Get, Api + "searchGroups('nordic')", Ingrid).Read());
            Assert.Equal(new[] { NordicId }, groups.Select(g => (Guid)g["GroupId"]));
            Assert.Equal(2, (int)groups[0]["Type"]);

            // The second argument includes audiences, listed after the directory group.
            var withAudiences = JArray.Parse(TestProgram.Send(HttpMethod.Get, Api + "searchGroups('Nordic',true)", Ingrid).Read());
            Assert.Equal(new[] { "Nordic Team", "Nordic readers" }, withAudiences.Select(g => (string)g["DisplayName"]));
        }

        [Fact]
        public void SearchUsersAndGroupsFindsBoth()
        {
            var found = JArray.Parse(TestProgram.Send(HttpMethod.Get, Api + "searchUsersAndGroups?searchTerm=n", Ingrid).Read());
            // The term matches both a user and a group; the user comes first.
            Assert.Equal(new[] { "Nils Dahl", "Nordic Team" }, found.Select(p => (string)p["DisplayName"]));
        }

        [Fact]
        public void MeIsTheSignedInUsersPrincipal()
        {
            var ingrid = User(Ingrid, "Ingrid Berg");

            var me = JObject.Parse(TestProgram.Send(HttpMethod.Get, Api + "me", Ingrid).Read());
            Assert.Equal(ingrid, (int)me["PrincipalID"]);
            Assert.Equal("Ingrid Berg", (string)me["DisplayName"]);
            Assert.Equal("en-us", (string)me["LanguageTag"]);
        }

        [Fact]
        public void MeTokenNeedsCustomModules()
        {
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Get, Api + "me/token", Ingrid).StatusCode);
        }

        [Fact]
        public void MePermissionsAreTheUsersRoles()
        {
            Assert.Contains("Admin_Global_Admin", TestProgram.Send(HttpMethod.Get, Api + "me/permissions", "admin@contoso.com").Read());
            // A user with no roles gets an empty JSON array.
            Assert.Equal("[]", TestProgram.Send(HttpMethod.Get, Api + "me/permissions", Ingrid).Read());
        }

        [Fact]
        public void MeHasPermissionAnswersForOneRole()
        {
            Assert.Equal("true", TestProgram.Send(HttpMethod.Get, Api + "me/hasPermission/Admin_Global_Admin", "admin@contoso.com").Read());
            Assert.Equal("false", TestProgram.Send(HttpMethod.Get, Api + "me/hasPermission/Admin_Global_Admin", Ingrid).Read());
            // An unknown role answers false, not an error.
            Assert.Equal("false", TestProgram.Send(HttpMethod.Get, Api + "me/hasPermission/NoSuchRole", "admin@contoso.com").Read());
        }

        [Fact]
        public void MeGroupsAreTheDatabaseGroupsHoldingTheUser()
        {
            var maja = User(Maja, "Maja Holm");
            Group(NordicId, "Nordic Team", PrincipalType.Group, maja);
            Group(Guid.NewGuid(), "Maja's audience", PrincipalType.CustomAudience, maja);

            var groups = JArray.Parse(TestProgram.Send(HttpMethod.Get, Api + "me/groups", Maja).Read()).Select(g => (string)g["DisplayName"]).ToList();
            Assert.Contains("Maja's audience", groups);
            Assert.Contains("Nordic Team", groups);
            // No row made here puts this user in Sales.
            Assert.DoesNotContain("Sales", groups);
        }

        [Fact]
        public void MeLanguageSavesASupportedLanguage()
        {
            // Starting from another tag makes the change visible.
            User(Oskar, "Oskar Lund", language: "da-dk");

            // The tag is matched without regard to case and stored in lowercase; an unsupported
            // tag answers 500 and leaves the stored tag unchanged.
            Assert.Equal(HttpStatusCode.NoContent, TestProgram.Send(HttpMethod.Put, Api + "me/language", Oskar, "\"EN-US\"").StatusCode);
            Assert.Equal("en-us", Row(Oskar).LanguageTag);
            Assert.Equal(HttpStatusCode.InternalServerError, TestProgram.Send(HttpMethod.Put, Api + "me/language", Oskar, "\"xx-xx\"").StatusCode);
            Assert.Equal("en-us", Row(Oskar).LanguageTag);
        }

        [Fact]
        public void AudiencesListsAudiencesAndOnRequestHiddenOnes()
        {
            Group(Guid.NewGuid(), "Visible audience", PrincipalType.Audience);
            Group(Guid.NewGuid(), "Hidden audience", PrincipalType.HiddenAudience);

            var names = JArray.Parse(TestProgram.Send(HttpMethod.Get, Api + "audiences", Ingrid).Read()).Select(a => (string)a["DisplayName"]).ToList();
            Assert.Contains("Everybody", names);
            Assert.Contains("Visible audience", names);
            Assert.DoesNotContain("Hidden audience", names);
            // showHiddenAudiences=true adds the hidden audiences.
            Assert.Contains("Hidden audience", TestProgram.Send(HttpMethod.Get, Api + "audiences?showHiddenAudiences=true", Ingrid).Read());
        }

        [Fact]
        public void AudienceMembersArePagedByNameWithoutRemovedUsers()
        {
            // The fourth member carries the "(removed)" login and is left out. The other three
            // sorted by display name put the Maja Holm row second, so skip 1, take 1 returns it,
            // and memberCount is 3.
            var members = new[] { User(Oskar, "Oskar Lund"), User(Ingrid, "Ingrid Berg"), User(Maja, "Maja Holm"), User("(removed)", "(removed)") };
            var audience = Group(Guid.NewGuid(), "Paged audience", PrincipalType.CustomAudience, members);

            var page = JObject.Parse(TestProgram.Send(HttpMethod.Get, Api + "audiences/members?id=" + audience + "&$skip=1&$take=1", Ingrid).Read());
            Assert.Equal(3, (int)page["memberCount"]);
            Assert.Equal(new[] { "Maja Holm" }, page["audienceMembers"].Select(m => (string)m["DisplayName"]));
        }

        [Fact]
        public void PostAudiencesCreatesAnAudienceWithItsMembers()
        {
            var ingrid = User(Ingrid, "Ingrid Berg");
            var oskar = User(Oskar, "Oskar Lund");
            // Type 4 is posted with its members given by PrincipalID.
            var json = "{\"Type\":4,\"DisplayName\":\"Project team\",\"SearchQuery\":\"project\",\"Members\":[{\"PrincipalID\":" + ingrid + "},{\"PrincipalID\":" + oskar + "}]}";

            var saved = JObject.Parse(TestProgram.Send(HttpMethod.Post, Api + "audiences", Ingrid, json).Read());
            // The answer mixes casing: PrincipalId, but displayName.
            var id = (int)saved["PrincipalId"];
            Assert.Equal("Project team", (string)saved["displayName"]);
            Assert.NotNull(Row(id).GroupId);
            // MemberIds returns ids in ascending order, so the expected ids are sorted too.
            Assert.Equal(new[] { ingrid, oskar }.OrderBy(m => m), MemberIds(id));

            // A second post of the same body answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, TestProgram.Send(HttpMethod.Post, Api + "audiences", Ingrid, json).StatusCode);
        }

        [Fact]
        public void DeleteAudiencesRemovesTheAudienceAndItsMemberships()
        {
            var audience = Group(Guid.NewGuid(), "Short-lived audience", PrincipalType.CustomAudience, User(Ingrid, "Ingrid Berg"));

            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Delete, Api + "audiences?id=" + audience, Ingrid).StatusCode);
            // Both the row and its PrincipalGrouping links are gone.
            Assert.Null(Row(audience));
            Assert.Empty(MemberIds(audience));
        }

        [Fact]
        public void ForgetUserAndSingleAdGroupSyncAreForAdminsOnly()
        {
            // An ordinary user is refused all three admin actions with 403.
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Post, Api + "forgetUser", Ingrid, "{\"LoginName\":\"" + Oskar + "\"}").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Post, Api + "forgetUsers", Ingrid, "[]").StatusCode);
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Post, Api + "singleAdGroupSync", Ingrid, "\"" + SalesId + "\"").StatusCode);
        }

        [Fact]
        public void PrincipalNameSyncRefreshesUsersFromTheDirectory()
        {
            // User clears ADId and Email, so these rows start with old names and no directory
            // data.
            User(Ingrid, "Ingrid (old name)");
            User(Kim, "Kim");
            User(Lee, "Lee (invited)");

            // The run route answers only after the job has run, which the checks below rely on.
            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/PrincipalNameSync/run").StatusCode);

            var ingrid = Row(Ingrid);
            Assert.Equal("Ingrid Berg", ingrid.DisplayName);
            Assert.Equal(Ingrid, ingrid.Email);
            Assert.Equal(IngridId, ingrid.ADId);
            Assert.NotNull(ingrid.LastSync);
            // The guest rows take their mail from the directory, and the name when the directory
            // has one.
            Assert.Equal("Kim Sorensen", Row(Kim).DisplayName);
            Assert.Equal("kim@outlook.com", Row(Kim).Email);
            Assert.Equal(new[] { "Lee (invited)", "lee@example.com" }, new[] { Row(Lee).DisplayName, Row(Lee).Email });   // a guest without a name
        }

        [Fact]
        public void PrincipalGroupingSyncStopsAtSqlBulkCopyOnTheSqlServerStandIn()
        {
            // The run answers 200 even though the job fails; the failure shows in that job's
            // Result in the listing.
            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/PrincipalGroupingSync/run").StatusCode);

            var jobs = JArray.Parse(TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/all", "admin@contoso.com").Read());
            Assert.Contains(jobs, j => (string)j["Name"] == "PrincipalNameSync");
            Assert.Contains("cast", (string)jobs.Single(j => (string)j["Name"] == "PrincipalGroupingSync")["Result"]);   // (SqlConnection) for SqlBulkCopy
        }

        [Fact]
        public void ADNameSynchronizerRenamesUsersAndThenOnlyThoseChangedSince()
        {
            User(Ingrid, "Ingrid (old name)");
            User(Oskar, "Oskar (old name)");
            User(Lee, "Lee (invited)");
            var sync = Ioc.Resolve<ADNameSynchronizer>();

            // A first full run renames the users and sets the completed setting to "true".
            sync.SyncronizeAllUsers();

            Assert.Equal("Ingrid Berg", Row(Ingrid).DisplayName);
            Assert.Equal("Oskar Lund", Row(Oskar).DisplayName);
            Assert.Equal("Lee (invited)", Row(Lee).DisplayName);   // the directory has no name for this guest
            Assert.Equal("lee@example.com", Row(Lee).Email);
            Assert.Equal("true", Ioc.Resolve<ISqlSettingsManager>().GetSettings(ADNameSynchronizer.SettingNameForADSyncUsersCompletedAtLeastOnce).Value);

            // This name is changed only in the database, while the directory changes only the
            // other user. The second run updates just what the directory changed and leaves the
            // local rename alone.
            User(Oskar, "Oskar (changed here)");
            GraphCall("PATCH", "users/" + IngridId, "{\"displayName\":\"Ingrid Berg-Lund\"}");
            GraphCall("PATCH", "users/" + IngridId, "{\"mail\":null}");
            sync.SyncronizeAllUsers();

            // With the directory mail now null, Email falls back to the login.
            Assert.Equal("Ingrid Berg-Lund", Row(Ingrid).DisplayName);
            Assert.Equal("Oskar (changed here)", Row(Oskar).DisplayName);
            Assert.Equal(Ingrid, Row(Ingrid).Email);   // the directory has no mail for her now
        }

        [Fact]
        public void ADGroupSynchronizerWaitsForAFirstUserSync()
        {
            var ingrid = User(Ingrid, "Ingrid Berg", IngridId);
            var sales = Group(SalesId, "Sales", PrincipalType.Group, ingrid);
            // While the first-user-sync setting is "false", the group sync changes nothing, so the
            // membership removed in the directory below stays in the database.
            Ioc.Resolve<ISqlSettingsManager>().AddOrUpdateSettings(ADNameSynchronizer.SettingNameForADSyncUsersCompletedAtLeastOnce, "false");
            GraphCall("DELETE", $"groups/{SalesId}/members/{IngridId}/$ref");

            Ioc.Resolve<ADGroupSynchronizer>().SyncronizeAllGroups();

            Assert.Equal(new[] { ingrid }, MemberIds(sales));
        }

        [Fact]
        public void ADGroupSynchronizerAddsAndRemovesMembersAndRenamesGroups()
        {
            var ingrid = User(Ingrid, "Ingrid Berg", IngridId);
            var oskar = User(Oskar, "Oskar Lund", OskarId);
            var nils = User(Nils, "Nils Dahl", NilsId);
            var sales = Group(SalesId, "Sales", PrincipalType.Group, ingrid, oskar);
            // From here on, only directory changes made after this point reach the sync.
            StartGroupDeltaHere();

            GraphCall("DELETE", $"groups/{SalesId}/members/{OskarId}/$ref");
            GraphCall("POST", $"groups/{SalesId}/members/$ref", "{\"@odata.id\":\"" + Graph + "directoryObjects/" + NilsId + "\"}");
            GraphCall("PATCH", "groups/" + SalesId, "{\"displayName\":\"Sales and Marketing\"}");
            Ioc.Resolve<ADGroupSynchronizer>().SyncronizeAllGroups();

            Assert.Equal(new[] { ingrid, nils }, MemberIds(sales));
            Assert.Equal("Sales and Marketing", Row(sales).DisplayName);
            Assert.NotNull(Row(sales).LastSync);

            // A delta with the members of Sales on two pages, as the directory splits a large group's changes.
            var settings = Ioc.Resolve<ISqlSettingsManager>();
            // Doubled braces are literal braces for string.Format; {0} is the member id and {1}
            // adds extra properties.
            var member = "\"members@delta\":[{{\"@odata.type\":\"#microsoft.graph.user\",\"id\":\"{0}\"{1}}}]";
            // The last page adds Oskar back, and its delta link is the stored URL, so the next run
            // resumes from there.
            var last = Page("\"@odata.deltaLink\":\"" + settings.GetSettings(ADGroupSynchronizer.SettingNameForDeltaUrl).Value + "\"", string.Format(member, OskarId, ""));
            // The first page removes Nils and links to the last page. Stored as the delta URL, it
            // makes the run read both file pages in turn, ending with Ingrid and Oskar as members.
            settings.AddOrUpdateSettings(ADGroupSynchronizer.SettingNameForDeltaUrl, Page("\"@odata.nextLink\":\"" + last + "\"", string.Format(member, NilsId, ",\"@removed\":{\"reason\":\"deleted\"}")));
            Ioc.Resolve<ADGroupSynchronizer>().SyncronizeAllGroups();

            Assert.Equal(new[] { ingrid, oskar }, MemberIds(sales));
        }

        [Fact]
        public void ADGroupSynchronizerEmptiesGroupsDeletedInTheDirectory()
        {
            var sales = Group(SalesId, "Sales", PrincipalType.Group, User(Ingrid, "Ingrid Berg", IngridId), User(Oskar, "Oskar Lund", OskarId));
            StartGroupDeltaHere();

            // Deleting the group in the directory empties its members but keeps the row and its
            // name.
            GraphCall("DELETE", "groups/" + SalesId);
            Ioc.Resolve<ADGroupSynchronizer>().SyncronizeAllGroups();

            Assert.Empty(MemberIds(sales));
            Assert.Equal("Sales", Row(sales).DisplayName);
        }

        [Fact]
        public void GroupUsersIncludeNestedMembersAndGuests()
        {
            // The random id matches no directory group and adds no entry, so Single sees only
            // Sales.
            var sales = Ioc.Resolve<IADManager>().GetGroupUsers(new[] { SalesId, Guid.NewGuid() }).Single();

            Assert.Equal("Sales", sales.DisplayName);
            Assert.Equal(new[] { Ingrid, Oskar, Maja, Kim }, sales.Users.Select(u => u.PrincipalName));
            // UserRoles returns the guest's group ids, sorted here so the comparison does not
            // depend on order.
            Assert.Equal(new[] { SalesId, NordicId }, Ioc.Resolve<IADManager>().UserRoles(Kim).OrderBy(g => g));
            Assert.True(Ioc.Resolve<IADManager>().UserIsInRole(Maja, new List<Guid> { SalesId }));
            Assert.False(Ioc.Resolve<IADManager>().UserIsInRole("nils.dahl@contoso.com", new List<Guid> { SalesId }));
        }

        private IEnumerable<string> Logins(string path)
        {
            // Searches as Ingrid and returns each result's LoginName.
            return JArray.Parse(TestProgram.Send(HttpMethod.Get, path, Ingrid).Read()).Select(u => (string)u["LoginName"]);
        }

        // The groups delta link as the directory stands now, stored as ADGroupSynchronizer keeps it after a run.
        private void StartGroupDeltaHere()
        {
            var url = Graph + "groups/delta?&$select=displayName,members";
            JObject page;
            do
            {
                page = GraphCall("GET", url);
                // Follows nextLink pages until a page has none; that page's deltaLink then becomes
                // the URL.
                url = (string)page["@odata.nextLink"] ?? (string)page["@odata.deltaLink"];
            }
            while (page["@odata.nextLink"] != null);

            var settings = Ioc.Resolve<ISqlSettingsManager>();
            settings.AddOrUpdateSettings(ADGroupSynchronizer.SettingNameForDeltaUrl, url);
            // Marks the first user sync as done, because the group sync changes nothing until it
            // is.
            settings.AddOrUpdateSettings(ADNameSynchronizer.SettingNameForADSyncUsersCompletedAtLeastOnce, "true");
        }

        // A page of a groups delta with Sales and its member changes, as a file; answers its address.
        private static string Page(string link, string members)
        {
            // The page is a temporary file, and its file URI serves as the page's address for the
            // synchronizer.
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "{\"value\":[{\"id\":\"" + SalesId + "\"," + members + "}]," + link + "}");
            return new Uri(file).AbsoluteUri;
        }

        private static JObject GraphCall(string method, string url, string json = null)
        {
            // Gets the client through ADClientFactory for the Graph resource.
            using (var client = Ioc.Resolve<ADClientFactory>().GetWebClient(ADClientFactory.GraphResource))
            {
                // A relative path gets the Graph base; an absolute URL such as a delta link is
                // used as it is.
                url = url.StartsWith("http") ? url : Graph + url;
                client.Headers[HttpRequestHeader.ContentType] = "application/json";
                // GET downloads; every other method uploads the body, or an empty string when
                // there is none.
                var answer = method == "GET" ? client.DownloadString(url) : client.UploadString(url, method, json ?? string.Empty);
                // An empty answer, as from a DELETE, returns null.
                return string.IsNullOrEmpty(answer) ? null : JObject.Parse(answer);
            }
        }

        // A login of the directory user, not yet in the database.
        private static string NewLogin(Guid userId)
        {
            // Eight hex characters of a new GUID make each login unique; the PATCH then renames
            // the directory user to it.
            var login = "new." + Guid.NewGuid().ToString("N").Substring(0, 8) + "@contoso.com";
            GraphCall("PATCH", "users/" + userId, "{\"userPrincipalName\":\"" + login + "\"}");
            return login;
        }

        private static int GroupRow(Guid groupId)
        {
            using (var db = new MeldeviaContainer())
            {
                // Single throws when the group has no row or more than one.
                return db.Principal.Single(p => p.GroupId == groupId).PrincipalID;
            }
        }

        private static int User(string login, string name, Guid? adId = null, string language = "en-us")
        {
            using (var db = new MeldeviaContainer())
            {
                // Finds the user row by login or adds one; ADId, Email and LanguageTag are
                // overwritten each time so earlier tests leave nothing behind.
                var user = db.Principal.FirstOrDefault(p => p.LoginName == login && p.Type == PrincipalType.User)
                    ?? db.Principal.Add(new Principal { LoginName = login, Type = PrincipalType.User });
                user.DisplayName = name;
                user.ADId = adId;
                user.Email = null;
                user.LanguageTag = language;
                db.SaveChanges();
                // PrincipalID is set by SaveChanges.
                return user.PrincipalID;
            }
        }

        // A group principal (with ADId = GroupId) or an audience, holding exactly these members.
        private static int Group(Guid groupId, string name, PrincipalType type, params int[] memberIds)
        {
            using (var db = new MeldeviaContainer())
            {
                // Members are included so Clear removes the existing links; a row matches on both
                // GroupId and type, so the same GroupId with another type gets its own row.
                var group = db.Principal.Include("Members").FirstOrDefault(p => p.GroupId == groupId && p.Type == type)
                    ?? db.Principal.Add(new Principal { GroupId = groupId, Type = type });
                group.DisplayName = name;
                // Only rows of type Group get an ADId.
                group.ADId = type == PrincipalType.Group ? groupId : (Guid?)null;
                group.Members.Clear();
                foreach (var id in memberIds)
                {
                    // Find expects each id to be an existing row.
                    group.Members.Add(db.Principal.Find(id));
                }

                db.SaveChanges();
                return group.PrincipalID;
            }
        }

        private static Principal Row(string login)
        {
            using (var db = new MeldeviaContainer())
            {
                // Single throws when the login has no user row or more than one; the entity is
                // returned after its context is disposed, and the tests read only its scalar
                // fields.
                return db.Principal.Single(p => p.LoginName == login && p.Type == PrincipalType.User);
            }
        }

        private static Principal Row(int id)
        {
            using (var db = new MeldeviaContainer())
            {
                // Returns null when no row has this id, as after a delete.
                return db.Principal.FirstOrDefault(p => p.PrincipalID == id);
            }
        }

        private static int[] MemberIds(int groupPrincipalId)
        {
            using (var db = new MeldeviaContainer())
            {
                // Reads the PrincipalGrouping table directly in ascending id order, returning an
                // empty array when the group has no members.
                return db.Database.SqlQuery<int>("SELECT Members_PrincipalID FROM PrincipalGrouping WHERE Groups_PrincipalID = " + groupPrincipalId + " ORDER BY Members_PrincipalID").ToArray();
            }
        }
    }
}
