/*
 * Tests the handbook API end to end by sending HTTP requests through TestProgram.Send as a given
 * login and checking the JSON, CSV, database rows or uploaded files that result. The constructor
 * points the Graph and Azure AD base URLs at a CloudStandInServer on port 18110, sets the
 * SharePoint tenant file, clears the cache and the Manual table, and ensures a principal per user;
 * Dispose undoes these steps. Pages are addressed through the nested Page class, which reads list
 * and item ids from SharePoint, and reads are stored through MarkAsRead so later calls see them.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Managers.Contracts;
using Briretro.DAL.EF.DAL;
using Meldevia.CloudStandIn;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    // The handbook (007) on Data/manual-tenant.json (two site collections of handbook pages, a Compliance folder) with the
    // directory of Data/directory.json on a cloud stand-in of its own (port 18110); the Manual table starts empty.
    public class ManualTests : IDisposable
    {
        private const string Api = "api/meldevia/manual/";
        /// <summary>
        /// The two site collections of the tenant file; Page.Host returns Policies for any web
        /// under that URL and Handbook for every other web.
        /// </summary>
        private const string Handbook = "https://contoso.sharepoint.com/sites/handbook", Policies = "https://contoso.sharepoint.com/sites/policies";
        private const string Admin = "admin@contoso.com", Ingrid = "ingrid.berg@contoso.com", Oskar = "oskar.lund@contoso.com";
        /// <summary>
        /// The last login is an external account name in the #EXT# form; the constructor adds no
        /// principal row for it, yet the compliance tests expect it among the non-readers.
        /// </summary>
        private const string Maja = "maja.holm@contoso.com", Nils = "nils.dahl@contoso.com", Kim = "kim_outlook.com#EXT#@contoso.onmicrosoft.com";
        /// <summary>
        /// Each page is addressed by web URL, list title and list item id; the first three are
        /// items 1 to 3 of the handbook's Pages list.
        /// </summary>
        private static readonly Page Conduct = new Page(Handbook, "Pages", 1), Expenses = new Page(Handbook, "Pages", 2), Welcome = new Page(Handbook, "Pages", 3);
        /// <summary>
        /// Travel lives in a subweb of the handbook, and RemoteWork in the other collection's Site
        /// Pages list, so its Host is Policies.
        /// </summary>
        private static readonly Page Travel = new Page(Handbook + "/travel", "Pages", 1), RemoteWork = new Page(Policies, "Site Pages", 1);
        private readonly CloudStandInServer _cloud = new CloudStandInServer();
        /// <summary>
        /// Holds what TestProgram.Settings returned when the two base URLs were replaced; Dispose
        /// hands it back to TestProgram.Settings.
        /// </summary>
        private readonly Dictionary<string, string> _programSettings;

        public ManualTests()
        {
            TestProgram.Start();
            _programSettings = TestProgram.Settings(new Dictionary<string, string> { ["GraphBaseUrl"] = "http://127.0.0.1:18110", ["AzureAdBaseUrl"] = "http://127.0.0.1:18110" });
            SharePointStandIn.TenantFile = "Data/manual-tenant.json";
            Ioc.Resolve<ICacheManager>().RemoveAll("");
            using (var db = new MeldeviaContainer())
            {
                // Each test starts with no stored reads, so every canmarkasread answer depends
                // only on the reads that test makes itself.
                db.Database.ExecuteSqlCommand("DELETE FROM Manual");
                // The users' principals, named by the login.
                foreach (var login in new[] { Admin, Ingrid, Oskar, Maja, Nils }.Where(l => !db.Principal.Any(p => p.LoginName == l)))
                {
                    // Only logins without a row are added, so building the class for each test
                    // never adds a second principal for a login.
                    db.Principal.Add(new Briretro.DAL.EF.DAL.Principal { LoginName = login, Type = PrincipalType.User, DisplayName = login, LanguageTag = "en-us" });
                }

                db.SaveChanges();
            }

            // Started on the port both base URLs were set to; the changed-tenant test stops it and
            // starts it again with its own directory copy.
            _cloud.Start(18110, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "directory.json"));
        }

        public void Dispose()
        {
            _cloud.Stop();
            TestProgram.Settings(_programSettings);
            SharePointStandIn.TenantFile = null;
            Ioc.Resolve<ICacheManager>().RemoveAll("");
        }

        /// <summary>
        /// canmarkasread answers with a bare JSON literal: true for a required reader who has not
        /// read, null for a user the page does not require, and Unauthorized for a call without a
        /// login.
        /// </summary>
        [Fact]
        public void CanMarkAsReadIsTrueForARequiredReaderWhoHasNotReadTheCurrentMajorVersion()
        {
            Assert.Equal("true", CanMarkAsRead(Ingrid, Conduct, "2_0"));
            Assert.Equal("null", CanMarkAsRead(Oskar, Conduct, "2_0"));
            Assert.Equal(HttpStatusCode.Unauthorized, TestProgram.Send(HttpMethod.Get, Conduct.Route("canmarkasread", "2_0")).StatusCode);
        }

        /// <summary>
        /// The NoContent of markasread must also drop the cached true, or the next call would still
        /// say true; the single Manual row keeps the login, only the major number 2 of version 2_0,
        /// and the item's UniqueId rather than its list item id.
        /// </summary>
        [Fact]
        public void MarkAsReadStoresTheMajorVersionReadAndClearsTheCachedAnswer()
        {
            Assert.Equal("true", CanMarkAsRead(Ingrid, Conduct, "2_0"));
            Assert.Equal(HttpStatusCode.NoContent, MarkAsRead(Ingrid, Conduct, "2_0").StatusCode);

            Assert.Equal("false", CanMarkAsRead(Ingrid, Conduct, "2_0"));
            using (var db = new MeldeviaContainer())
            {
                var read = db.Manual.Single();
                Assert.Equal(new[] { Ingrid, "2", Conduct.UniqueId().ToString() }, new[] { read.Email, read.PageVersion, read.PageId });
            }
        }

        /// <summary>
        /// Conduct names its required reader directly as a person; a user who is not named gets
        /// null, not false.
        /// </summary>
        [Fact]
        public void ReadersNamedAsAPersonMustRead()
        {
            Assert.Equal("true", CanMarkAsRead(Ingrid, Conduct, "2_0"));
            Assert.Equal("null", CanMarkAsRead(Maja, Conduct, "2_0"));
        }

        /// <summary>
        /// Expenses requires the members of a SharePoint group, so only the group member gets true.
        /// </summary>
        [Fact]
        public void MembersOfASharePointGroupMustRead()
        {
            Assert.Equal("true", CanMarkAsRead(Nils, Expenses, "3_1"));
            Assert.Equal("null", CanMarkAsRead(Ingrid, Expenses, "3_1"));
        }

        /// <summary>
        /// For Travel and RemoteWork the readers come from an Azure AD group served by the
        /// CloudStandInServer, including members of nested groups; users outside it get null.
        /// </summary>
        [Fact]
        public void MembersOfAnAzureAdGroupMustReadNestedMembersToo()
        {
            Assert.Equal("true", CanMarkAsRead(Maja, Travel, "1_0"));
            Assert.Equal("null", CanMarkAsRead(Ingrid, Travel, "1_0"));
            Assert.Equal("true", CanMarkAsRead(Maja, RemoteWork, "1_0"));
            Assert.Equal("null", CanMarkAsRead(Nils, RemoteWork, "1_0"));
        }

        /// <summary>
        /// Welcome requires everyone, so two users with no other link to it both get true.
        /// </summary>
        [Fact]
        public void EveryoneMeansEveryUser()
        {
            Assert.Equal("true", CanMarkAsRead(Oskar, Welcome, "1_0"));
            Assert.Equal("true", CanMarkAsRead(Nils, Welcome, "1_0"));
        }

        /// <summary>
        /// Worked through: after a read of 2.0 the answer is false; the minor check-in to 2.1 keeps
        /// it false, while the major check-in to 3.0 turns it true and puts the page back on the
        /// must-read list.
        /// </summary>
        [Fact]
        public void AReadCountsUntilTheNextMajorVersion()
        {
            MarkAsRead(Ingrid, Conduct, "2_0");
            Assert.Equal("false", CanMarkAsRead(Ingrid, Conduct, "2_0"));

            // NewVersion changes the file in SharePoint itself, so the following calls see the new
            // version label.
            NewVersion(Conduct, CheckinType.MinorCheckIn);
            Assert.Equal("false", CanMarkAsRead(Ingrid, Conduct, "2_1"));
            NewVersion(Conduct, CheckinType.MajorCheckIn);
            Assert.Equal("true", CanMarkAsRead(Ingrid, Conduct, "3_0"));
            Assert.Equal(new[] { "Århus office", "Code of Conduct", "Remote Work" }, Titles(Get(Api + "mustread?SPHostUrl=" + Handbook + "&siteUrl=", Ingrid)));
        }

        /// <summary>
        /// IsNotActive for Expenses is true whichever of its versions is asked for, so the answer
        /// depends on the page and not on the version in the route.
        /// </summary>
        [Fact]
        public void PageActiveTellsWhetherTheValidToDateHasPassed()
        {
            Assert.False((bool)Get(Conduct.Route("pageactive", "2_0"), Ingrid)["IsNotActive"]);
            Assert.True((bool)Get(Expenses.Route("pageactive", "3_1"), Ingrid)["IsNotActive"]);
            Assert.True((bool)Get(Expenses.Route("pageactive", "3_0"), Ingrid)["IsNotActive"]);
        }

        /// <summary>
        /// Responsible users come back with name, email, a claims account name built from the login
        /// and a profile image URL; Expenses has only a primary user and ShowPageresponsible false.
        /// </summary>
        [Fact]
        public void PageResponsibleNamesThePrimaryAndSecondaryResponsibleUsers()
        {
            var conduct = Get(Conduct.Route("pageresponsible", "2_0"), Ingrid);
            Assert.Equal(new[] { "Oskar Lund", Oskar, "i:0#.f|membership|" + Oskar }, Person(conduct["PrimaryMeldeviaUser"]));
            Assert.Equal(new[] { "Maja Holm", Maja, "i:0#.f|membership|" + Maja }, Person(conduct["SecondaryMeldeviaUser"]));
            Assert.Contains("api/meldevia/365/profileimage?accountName=", (string)conduct["PrimaryMeldeviaUser"]["PictureURL"]);
            Assert.True((bool)conduct["ShowPageresponsible"]);

            var expenses = Get(Expenses.Route("pageresponsible", "3_1"), Ingrid);
            Assert.Equal("Nils Dahl", (string)expenses["PrimaryMeldeviaUser"]["Name"]);
            Assert.Equal(JTokenType.Null, expenses["SecondaryMeldeviaUser"].Type);
            Assert.False((bool)expenses["ShowPageresponsible"]);
        }

        /// <summary>
        /// Versions are listed newest first; the expected ids rise by 512 per major version (1.0 is
        /// 512, 2.0 is 1024, 3.0 is 1536) and the current 3.1 has id 0. MajorVersionId is therefore
        /// 1536 for Expenses, but 0 for Conduct asked at 2_0.
        /// </summary>
        [Fact]
        public void PageVersionsListTheHistoryAndTheIdOfTheCurrentMajorVersion()
        {
            var versions = Get(Expenses.Route("pageversions", "3_1"), Ingrid);
            Assert.Equal(new[] { "3.1", "3.0", "2.0", "1.0" }, versions["Versions"].Select(v => (string)v["VersionLabel"]));
            Assert.Equal(new[] { 0, 1536, 1024, 512 }, versions["Versions"].Select(v => (int)v["Id"]));
            Assert.Equal(1536, (int)versions["MajorVersionId"]);
            Assert.Equal(0, (int)Get(Conduct.Route("pageversions", "2_0"), Ingrid)["MajorVersionId"]);
        }

        /// <summary>
        /// Titles are expected in Danish order, where Å sorts after Z, so the Århus page comes
        /// last. Scoping siteUrl to the travel web leaves one page, and selectedProps adds
        /// ListItemId to each page's Properties.
        /// </summary>
        [Fact]
        public void AtoZListsAllHandbookPagesInDanishOrderWithTheDisplayTemplates()
        {
            var all = Get(Api + "atoz?SPHostUrl=" + Handbook + "&siteUrl=", Ingrid);
            Assert.Equal(new[] { "Archive", "Code of Conduct", "Expenses", "Remote Work", "Travel Policy", "Århus office" }, Titles(all));
            Assert.Equal(new[] { "Pages", "Responsible" }, all["DisplayTemplates"].Select(t => (string)t["label"]));
            Assert.Equal("UIVersionStringOWSTEXT", (string)all["DisplayTemplates"][0]["columns"][1]["prop"]);

            var travel = Get(Api + "atoz?SPHostUrl=" + Handbook + "&siteUrl=" + Handbook + "/travel&selectedProps=ListItemId", Oskar);
            Assert.Equal(new[] { "Travel Policy" }, Titles(travel));
            Assert.Equal("1", (string)travel["ManualPages"][0]["Properties"]["ListItemId"]);
        }

        /// <summary>
        /// Each user's list spans both site collections, Remote Work coming from the policies
        /// collection, and a stored read of Conduct's 2.0 drops that page from the reader's list.
        /// </summary>
        [Fact]
        public void MustReadListsThePagesTheUserStillHasToRead()
        {
            Assert.Equal(new[] { "Århus office", "Code of Conduct", "Remote Work" }, Titles(Get(Api + "mustread?SPHostUrl=" + Handbook + "&siteUrl=", Ingrid)));
            Assert.Equal(new[] { "Århus office", "Remote Work", "Travel Policy" }, Titles(Get(Api + "mustread?SPHostUrl=" + Handbook + "&siteUrl=", Maja)));
            Assert.Equal(new[] { "Århus office", "Expenses" }, Titles(Get(Api + "mustread?SPHostUrl=" + Handbook + "&siteUrl=", Nils)));

            MarkAsRead(Ingrid, Conduct, "2_0");
            Assert.Equal(new[] { "Århus office", "Remote Work" }, Titles(Get(Api + "mustread?SPHostUrl=" + Handbook + "&siteUrl=", Ingrid)));
        }

        /// <summary>
        /// The list follows the user's groups; with the handbook URL as siteUrl only a handbook
        /// page is expected.
        /// </summary>
        [Fact]
        public void RelevantPagesAreThoseRelevantForTheUsersGroups()
        {
            Assert.Equal(new[] { "Code of Conduct", "Remote Work" }, Titles(Get(Api + "relevantpages?SPHostUrl=" + Handbook + "&siteUrl=", Ingrid)));
            Assert.Equal(new[] { "Expenses" }, Titles(Get(Api + "relevantpages?SPHostUrl=" + Handbook + "&siteUrl=", Nils)));
            Assert.Equal(new[] { "Code of Conduct" }, Titles(Get(Api + "relevantpages?SPHostUrl=" + Handbook + "&siteUrl=" + Handbook, Maja)));
        }

        /// <summary>
        /// The title is changed straight in SharePoint, so atoz keeps the cached old title until
        /// clearcache runs. A non-administrator's call also gets NoContent but leaves the cache,
        /// and only the administrator's call makes the new title appear.
        /// </summary>
        [Fact]
        public void ClearCacheLetsAnAdministratorDropTheCachedPageLists()
        {
            Assert.Contains("Archive", Titles(Get(Api + "atoz?SPHostUrl=" + Handbook + "&siteUrl=", Ingrid)));
            using (var ctx = new ClientContext(Handbook))
            {
                var item = ctx.Web.Lists.GetByTitle("Pages").GetItemById(4);
                item["Title"] = "Archived pages";
                item.Update();
                ctx.ExecuteQuery();
            }

            Assert.Equal(HttpStatusCode.NoContent, TestProgram.Send(HttpMethod.Get, Api + "clearcache", Ingrid).StatusCode);
            Assert.Contains("Archive", Titles(Get(Api + "atoz?SPHostUrl=" + Handbook + "&siteUrl=", Ingrid)));
            Assert.Equal(HttpStatusCode.NoContent, TestProgram.Send(HttpMethod.Get, Api + "clearcache", Admin).StatusCode);
            var titles = Titles(Get(Api + "atoz?SPHostUrl=" + Handbook + "&siteUrl=", Ingrid));
            Assert.Contains("Archived pages", titles);
            Assert.DoesNotContain("Archive", titles);
        }

        /// <summary>
        /// A stored read of Conduct leaves it with no non-readers, the external account counts
        /// although it has no principal row, and each non-reader carries the group it is required
        /// through as a Reason. One non-administrator is Forbidden, while another user's
        /// WithMissingReaders call scoped to the handbook is answered.
        /// </summary>
        [Fact]
        public void ComplianceReportNamesTheRequiredReadersWhoHaveNotRead()
        {
            MarkAsRead(Ingrid, Conduct, "2_0");
            var criteria = "{\"SelectedUrls\":[],\"PageTypes\":\"WithRequiredReaders\"}";
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Post, Api + "compliancereport", Oskar, criteria).StatusCode);

            var report = JArray.Parse(TestProgram.Send(HttpMethod.Post, Api + "compliancereport", Admin, criteria).Read());
            var notRead = report.ToDictionary(p => (string)p["PageName"], p => p["NotReadUsers"].Select(u => (string)u["AccountName"]).OrderBy(a => a).ToArray());
            // Ordinal comparison puts the Århus page last, because Å lies above the ASCII range.
            Assert.Equal(new[] { "Code of Conduct", "Expenses", "Remote Work", "Travel Policy", "Århus office" }, notRead.Keys.OrderBy(k => k, StringComparer.Ordinal));
            Assert.Empty(notRead["Code of Conduct"]);
            Assert.Equal(new[] { Nils }, notRead["Expenses"]);
            Assert.Equal(new[] { Ingrid, Kim, Maja, Oskar }, notRead["Remote Work"]);
            Assert.Equal(new[] { Kim, Maja }, notRead["Travel Policy"]);
            Assert.Equal(new[] { Admin, Ingrid, Maja, Nils, Oskar }, notRead["Århus office"]);
            var travel = report.Single(p => (string)p["PageName"] == "Travel Policy");
            // NeedReadUsersCount is 2, matching Travel's two non-readers, since no read of Travel
            // is stored in this test.
            Assert.Equal(new[] { "Travel Desk", "1", "2" }, new[] { (string)travel["WebTitle"], (string)travel["PageVersion"], (string)travel["NeedReadUsersCount"] });
            Assert.Equal("Nordic Team", (string)travel["NotReadUsers"][0]["Reasons"][0]);

            var missing = JArray.Parse(TestProgram.Send(HttpMethod.Post, Api + "compliancereport", Nils, "{\"SelectedUrls\":[\"" + Handbook + "/\"],\"PageTypes\":\"WithMissingReaders\"}").Read());
            Assert.Equal(new[] { "Expenses", "Travel Policy", "Århus office" }, missing.Select(p => (string)p["PageName"]).OrderBy(k => k, StringComparer.Ordinal));
        }

        /// <summary>
        /// With one of Travel's two required readers marked, the CSV is expected as a sep=, line, a
        /// header, one Page line with Must read 2 and Not read 1, and one User line for the
        /// remaining reader with the group as Reason.
        /// </summary>
        [Fact]
        public void ComplianceCsvHasAPageLineAndALinePerNonReader()
        {
            MarkAsRead(Maja, Travel, "1_0");
            var criteria = "{\"SelectedUrls\":[\"" + Handbook + "/travel/\"],\"PageTypes\":\"WithRequiredReaders\"}";
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Post, Api + "compliancecsv", Maja, criteria).StatusCode);

            var lines = JToken.Parse(TestProgram.Send(HttpMethod.Post, Api + "compliancecsv", Admin, criteria).Read()).Value<string>().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Convert.ToDateTime turns the UTC text into local time, so the expected Last modified
            // value follows the machine's time zone.
            var modified = Convert.ToDateTime("2024-03-01T12:00:00Z").ToString("yyyy-MM-dd HH:mm");
            var url = Handbook + "/travel/Pages/TravelPolicy.aspx";
            Assert.Equal(new[]
            {
                "sep=,",
                "\"Level\",\"Web\",\"Page\",\"Page Url\",\"Version\",\"Last modified\",\"Must read\",\"Not read\",\"User\",\"Account\",\"Reason\",\"Version read\"",
                $"\"Page\",\"Travel Desk\",\"Travel Policy\",\"{url}\",\"1\",{modified},2,1,,,,",
                $"\"User\",\"Travel Desk\",\"Travel Policy\",\"{url}\",\"1\",{modified},2,1,\"Kim Sorensen\",\"{Kim}\",\"Nordic Team\","
            }, lines);
            Assert.Equal("Sidst ændret", Ioc.Resolve<ITranslationManager>().Translate("Last modified", "da-DK", true));
        }

        /// <summary>
        /// Runs the timer job by name and reads back its upload: one CSV in the Compliance folder
        /// of the handbook's Documents library, named after the site title and today's date, at
        /// version 1.0 with _ModerationStatus 0.
        /// </summary>
        [Fact]
        public void ComplianceTimerUploadsACsvOfTheNonReadersIntoTheComplianceFolder()
        {
            MarkAsRead(Ingrid, Conduct, "2_0");
            MarkAsRead(Maja, Travel, "1_0");
            using (var db = new MeldeviaContainer())
            {
                // This read is of major version 2 while Expenses is at 3.1, so it does not count
                // and its reader is still expected in the CSV.
                db.Manual.Add(new Briretro.DAL.EF.DAL.Manual { Email = Nils, PageId = Expenses.UniqueId().ToString(), PageVersion = "2", TimeStamp = DateTime.Today });
                db.SaveChanges();
            }

            var run = TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/" + Uri.EscapeDataString("Handbook Compliance Report Timer") + "/run");
            Assert.True(run.StatusCode == HttpStatusCode.OK, run.Read());

            using (var ctx = new ClientContext(Handbook))
            {
                var compliance = ctx.Web.Lists.GetByTitle("Documents").RootFolder.Folders.Single(f => f.Name == "Compliance");
                var csv = compliance.Files.Single();
                Assert.StartsWith("Handbook " + DateTime.Now.ToString("yyyy-MM-dd"), csv.Name);
                Assert.Equal("1.0", csv.UIVersionLabel);
                Assert.Equal(0, csv.ListItemAllFields["_ModerationStatus"]);

                var lines = new StreamReader(csv.OpenBinaryStream().Value, Encoding.UTF8).ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal("Page Name,Page URL,Version,Modified,User Name,User ID,Based on Group", lines[0]);
                var rows = lines.Skip(1).Select(l => l.Split(',')).ToList();
                // Seven fields per row after splitting on every comma, so none of the expected
                // values may contain a comma.
                Assert.All(rows, r => Assert.Equal(7, r.Length));
                // Compared as page, version, user name and user id; the external account's User ID
                // is a mail-style address rather than its #EXT# account name.
                Assert.Equal(new[]
                {
                    "Expenses|3.1|Nils Dahl|" + Nils,
                    "Århus office|1.0|Meldevia Admin|" + Admin, "Århus office|1.0|Ingrid Berg|" + Ingrid, "Århus office|1.0|Oskar Lund|" + Oskar,
                    "Århus office|1.0|Maja Holm|" + Maja, "Århus office|1.0|Nils Dahl|" + Nils,
                    "Travel Policy|1.0|Kim Sorensen|kim@outlook.com"
                }, rows.Select(r => string.Join("|", r[0], r[2], r[4], r[5])));
                Assert.Equal(Handbook + "/travel/Pages/TravelPolicy.aspx", rows.Last()[1]);
                Assert.Equal(new DateTime(2024, 3, 1).ToString("MM/dd/yyyy"), rows.Last()[3]);
            }
        }

        /// <summary>
        /// Changed copies of the data files give the handbook web a title with a slash, plus a
        /// second required reader of Conduct whose login is the tail of the first one's. The file
        /// name must carry an underscore for the slash, and both readers must be listed in the
        /// order given.
        /// </summary>
        [Fact]
        public void ComplianceTimerKeepsAReaderWhoseLoginEndsInAnothersAndTakesASlashInTheSiteTitle()
        {
            // Lars Berg (berg@contoso.com) must read Code of Conduct before Ingrid Berg; the handbook is titled "HR/Legal".
            SharePointStandIn.TenantFile = Copy("manual-tenant.json", t =>
            {
                ((JArray)t["users"]).Add(JObject.Parse("{'email':'berg@contoso.com','title':'Lars Berg'}"));
                t["sites"][1]["webs"][0]["title"] = "HR/Legal";
                t["sites"][1]["webs"][0]["lists"][0]["items"][0]["values"]["W365_ManualMustRead"] = new JArray("berg@contoso.com", Ingrid);
            });
            // Restarted so the server serves the changed directory copy that holds the added user.
            _cloud.Stop();
            _cloud.Start(18110, Copy("directory.json", d => ((JArray)d["users"]).Add(JObject.Parse("{'id':'a0000000-0000-4000-8000-000000000099','displayName':'Lars Berg','userPrincipalName':'berg@contoso.com'}"))));

            TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/" + Uri.EscapeDataString("Handbook Compliance Report Timer") + "/run");
            using (var ctx = new ClientContext(Handbook))
            {
                var csv = ctx.Web.Lists.GetByTitle("Documents").RootFolder.Folders.Single(f => f.Name == "Compliance").Files.Single();
                Assert.StartsWith("HR_Legal " + DateTime.Now.ToString("yyyy-MM-dd"), csv.Name);
                var lines = new StreamReader(csv.OpenBinaryStream().Value, Encoding.UTF8).ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.None);
                Assert.Equal(new[] { "Lars Berg", "Ingrid Berg" }, lines.Where(l => l.StartsWith("Code of Conduct,")).Select(l => l.Split(',')[4]));
            }
        }

        /// <summary>
        /// Both routes are first called while the tenant file points at unreachable.json, and their
        /// answers are ignored. Once the right tenant file is back, the same routes must return the
        /// real data, so the failed load must not be what later calls get.
        /// </summary>
        [Fact]
        public void PageContactsAndVersionsOfAMajorVersionAreLoadedAgainAfterAFailedLoad()
        {
            string responsible = Conduct.Route("pageresponsible", "2_0"), versions = Expenses.Route("pageversions", "3_0");
            SharePointStandIn.TenantFile = "Data/unreachable.json";
            TestProgram.Send(HttpMethod.Get, responsible, Ingrid);
            TestProgram.Send(HttpMethod.Get, versions, Ingrid);

            SharePointStandIn.TenantFile = "Data/manual-tenant.json";
            Assert.Equal("Oskar Lund", (string)Get(responsible, Ingrid).SelectToken("PrimaryMeldeviaUser.Name"));
            Assert.Equal(1536, (int)Get(versions, Ingrid)["MajorVersionId"]);
        }

        // A changed copy of a file of Data/, beside it.
        private static string Copy(string file, Action<JObject> change)
        {
            var path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", file);
            var data = JObject.Parse(System.IO.File.ReadAllText(path));
            change(data);
            System.IO.File.WriteAllText(path = path.Replace(file, "changed-" + file), data.ToString());
            return path;
        }

        private static string CanMarkAsRead(string user, Page page, string version)
        {
            var response = TestProgram.Send(HttpMethod.Get, page.Route("canmarkasread", version), user);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return response.Read();
        }

        /// <summary>
        /// The version keeps its underscore form such as 2_0; WebServerRelativeUrl is the path of
        /// the web URL, and SPHostUrl goes both in the body and, escaped, in the query.
        /// </summary>
        private static HttpResponseMessage MarkAsRead(string user, Page page, string version)
        {
            var body = new JObject
            {
                ["PageListId"] = page.ListId().ToString(), ["PageId"] = page.Id.ToString(), ["PageVersion"] = version,
                ["SPHostUrl"] = page.Host, ["WebServerRelativeUrl"] = new Uri(page.Web).AbsolutePath
            };
            return TestProgram.Send(HttpMethod.Post, Api + "markasread?SPHostUrl=" + Uri.EscapeDataString(page.Host), user, body.ToString());
        }

        /// <summary>
        /// The failure message carries the path, status and body, so a failed call shows the
        /// server's answer.
        /// </summary>
        private static JObject Get(string path, string user)
        {
            var response = TestProgram.Send(HttpMethod.Get, path, user);
            Assert.True(response.StatusCode == HttpStatusCode.OK, path + " " + response.StatusCode + " " + response.Read());
            return JObject.Parse(response.Read());
        }

        private static string[] Titles(JObject list) => list["ManualPages"].Select(p => (string)p["Title"]).ToArray();

        private static string[] Person(JToken user) => new[] { (string)user["Name"], (string)user["Email"], (string)user["AccountName"] };

        // An editor checks the page out and in again: a new minor or major version.
        private static void NewVersion(Page page, CheckinType type)
        {
            using (var ctx = new ClientContext(page.Web))
            {
                var file = ctx.Web.Lists.GetByTitle(page.List).GetItemById(page.Id).File;
                // Check-out and check-in are queued and sent in one ExecuteQuery, with an empty
                // check-in comment.
                file.CheckOut();
                file.CheckIn("", type);
                ctx.ExecuteQuery();
            }
        }

        /// <summary>
        /// Each call to ListId or UniqueId reads from SharePoint again through a new ClientContext
        /// on the page's web.
        /// </summary>
        private class Page
        {
            public Page(string web, string list, int id)
            {
                Web = web;
                List = list;
                Id = id;
            }

            public string Web { get; }
            public string List { get; }
            public int Id { get; }
            public string Host => Web.StartsWith(Policies) ? Policies : Handbook;

            /// <summary>
            /// For Conduct this gives canmarkasread/{list id}/1/2_0 after the Api prefix, with the
            /// web's server-relative path and the escaped host as query values.
            /// </summary>
            public string Route(string job, string version) => $"{Api}{job}/{ListId()}/{Id}/{version}?webServerRelativeUrl={new Uri(Web).AbsolutePath}&SPHostUrl={Uri.EscapeDataString(Host)}";

            public Guid ListId() => Load(ctx => ctx.Web.Lists.GetByTitle(List).Id);

            public Guid UniqueId() => Load(ctx => (Guid)ctx.Web.Lists.GetByTitle(List).GetItemById(Id)["UniqueId"]);

            private T Load<T>(Func<ClientContext, T> read)
            {
                using (var ctx = new ClientContext(Web))
                {
                    return read(ctx);
                }
            }
        }
    }
}
