using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    /// <summary>
    /// The route lists the pages a user is contact of and, on a post, gives the marked pages a new
    /// contact.
    /// </summary>
    public class PageContactsTests
    {
        private const string Route = "api/meldevia/ChangePageContact/PageContacts";
        private const string Hr = "https://contoso.sharepoint.com/sites/hr";

        private static JArray Pages(string account, bool all, string host = null)
        {
            var response = TestProgram.Send(HttpMethod.Get, Route + "?account=" + Uri.EscapeDataString(account) + "&includeAllSiteCollections=" + all
                + (host == null ? "" : "&SPHostUrl=" + Uri.EscapeDataString(host)), "admin@contoso.com");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JArray.Parse(response.Read());
        }

        private static string[] Titles(JArray pages) => pages.Select(p => (string)p["Title"]).ToArray();

        [Fact]
        public void PagesOfAContactComeFromTheHostSiteCollectionOrAllAndThePostChangesTheContact()
        {
            TestProgram.Start();
            // Reloaded first so the pages are those of the data files, whatever earlier tests
            // changed.
            SharePointStandIn.Reload();
            // A caller other than the admin is refused.
            Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Get, Route + "?account=anna@contoso.com", "bob@contoso.com").StatusCode);

            // With all site collections, pages outside the host's collection are listed too.
            var all = Pages("anna@contoso.com", true, Hr);
            Assert.Equal(new[] { "Home", "Welcome", "Policy", "Holidays", "Team" }, Titles(all));
            Assert.Equal(new[] { true, false, true, true, true }, all.Select(p => (bool)p["IsModern"]));
            Assert.Equal(new[] { "Holidays" }, Titles(new JArray(all.Where(p => (bool)p["IsCheckedOut"]))));
            Assert.All(all, p => Assert.Equal("Anna Berg", (string)p["ActualContact"]));

            // Without it, only pages under the host's site collection are listed.
            var hr = Pages("anna@contoso.com", false, Hr);
            Assert.Equal(new[] { "Policy", "Holidays", "Team" }, Titles(hr));
            Assert.Equal(Hr + "/SitePages/Policy.aspx", (string)hr[0]["Path"]);

            // Holidays is marked too, though it is checked out.
            hr[0]["ChangeContact"] = true;
            hr[1]["ChangeContact"] = true;
            hr[2]["ChangeContact"] = true;
            var post = TestProgram.Send(HttpMethod.Post, Route + "?account=bob@contoso.com", "admin@contoso.com", hr.ToString());
            Assert.Equal("false", post.Read());   // Holidays, checked out by Carl, keeps its contact: the post says so

            // The host is left out, since all site collections are searched anyway.
            var bobs = Pages("bob@contoso.com", true);
            Assert.Equal(new[] { "News", "Policy", "Team" }, Titles(bobs));
            Assert.All(bobs, p => Assert.Equal("Bob Dahl", (string)p["ActualContact"]));
            Assert.All(bobs, p => Assert.False((bool)p["IsCheckedOut"]));
            var annas = Pages("anna@contoso.com", false, Hr);
            Assert.Equal(new[] { "Holidays" }, Titles(annas));
            Assert.True((bool)annas[0]["IsCheckedOut"]);
            using (var ctx = new ClientContext(Hr))
            {
                var policy = ctx.Web.Lists.GetByTitle("Site Pages").GetItemById(1);
                ctx.Load(policy);
                ctx.ExecuteQuery();
                // The change left Policy at a published major version, approved (moderation status
                // 0).
                Assert.Equal("3.0", policy.File.UIVersionLabel);
                Assert.Equal(0, policy["_ModerationStatus"]);
            }

            SharePointStandIn.Reload();
        }
    }
}
