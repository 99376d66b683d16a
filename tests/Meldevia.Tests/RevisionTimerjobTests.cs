using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using SharePointStandIn = Microsoft.SharePoint.Client.SharePointStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    // The revision timer job on Data/revision-tenant.json (a Danish intranet), its "{today+N}" dates made from today's date;
    // the configuration mails on days 0, 7 and 30 ahead and about overdue pages.
    public class RevisionTimerjobTests : IDisposable
    {
        /// <summary>
        /// The tenant file in use before the test is kept for Dispose. The outbox name carries a
        /// GUID, so only mails from this test's run land there.
        /// </summary>
        private readonly string _tenantBefore, _outbox = Path.Combine(TestProgram.DataFolder, "revision-outbox-" + Guid.NewGuid().ToString("N"));

        public RevisionTimerjobTests()
        {
            TestProgram.Start();
            _tenantBefore = SharePointStandIn.TenantFile;
            var tenant = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "revision-tenant.json"));
            // Each match's signed offset becomes whole days from local midnight, written in UTC.
            // For example, "{today-3}" gives int.Parse("-3") = -3, which is midnight three days
            // ago. In a UTC+1 zone that prints as 23:00 on the day before.
            tenant = Regex.Replace(tenant, @"\{today([+-]\d+)\}", m => Day(int.Parse(m.Groups[1].Value)).ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
            var file = Path.Combine(TestProgram.DataFolder, "revision-tenant.json");
            File.WriteAllText(file, tenant);
            SharePointStandIn.TenantFile = file;
            SharePointStandIn.OutboxFolder = _outbox;
        }

        public void Dispose()
        {
            SharePointStandIn.TenantFile = _tenantBefore;
            SharePointStandIn.OutboxFolder = null;
        }

        /// <summary>
        /// The same helper produces both the tenant dates and the expected dates, so the two agree
        /// on what "today" is.
        /// </summary>
        private static DateTime Day(int days) => DateTime.Today.AddDays(days);

        private JObject[] Run()
        {
            // The shipped templates, also as the copies in blob storage the job prefers (other tests change those).
            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, "api/meldevia/test/copytemplatestoblob").StatusCode);
            // The "HtmlTemplates" cache entries are dropped so the job reads the templates that
            // were just copied, not cached ones.
            Ioc.Resolve<ICacheManager>().RemoveAll("HtmlTemplates");
            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/RevisionTimerjob/run").StatusCode);
            // When the job sent nothing, the folder may never have been made, so an empty array
            // stands for "no mails".
            return Directory.Exists(_outbox) ? Directory.GetFiles(_outbox).Select(f => JObject.Parse(File.ReadAllText(f))).ToArray() : new JObject[0];
        }

        // The pages listed in a mail: title, address and revision date of each row of the template's table.
        private static string[][] Rows(JObject mail)
        {
            // Group 1 is the link, group 2 the title and group 3 the date; they are reordered to
            // title, address, date. The header row uses th cells, so it never matches.
            return Regex.Matches((string)mail["Body"], "<tr><td><a href=\"([^\"]*)\">([^<]*)</a></td><td>([^<]*)</td>")
                .Cast<Match>().Select(m => new[] { m.Groups[2].Value, m.Groups[1].Value, m.Groups[3].Value }).ToArray();
        }

        [Fact]
        public void TheRunMailsEachContactTheirPagesDueOrOverdueFromTheTemplate()
        {
            var mails = Run();

            // Single() also asserts that each mail has exactly one recipient. Sorting makes the
            // check independent of the order of the outbox files.
            Assert.Equal(new[] { "anna@contoso.com", "bob@contoso.com", "carl@contoso.com" }, mails.Select(m => m["To"].Values<string>().Single()).OrderBy(t => t));
            Assert.All(mails, m => Assert.Equal("Revision af indhold på intranettet", (string)m["Subject"]));
            var anna = mails.Single(m => (string)m["To"][0] == "anna@contoso.com");
            // Dates are formatted "d. MMM yyyy" in the current culture. The page due today comes
            // before the one due in 7 days.
            Assert.Equal(new[]
            {
                new[] { "Policy", "https://contoso.sharepoint.com/sites/hr/SitePages/Policy.aspx", Day(0).ToString("d. MMM yyyy") },
                new[] { "Home", "https://contoso.sharepoint.com/SitePages/Home.aspx", Day(7).ToString("d. MMM yyyy") }
            }, Rows(anna));

            var body = (string)anna["Body"];
            Assert.Contains("Du&nbsp;er&nbsp;registreret&nbsp;som&nbsp;ansvarlig&nbsp;for&nbsp;følgende&nbsp;sider.", body);
            Assert.Contains("<th align=\"left\">Titel</th><th align=\"left\">Revisionsdato</th>", body);
            Assert.Contains("<p><a href=\"https://contoso.sharepoint.com\">https://contoso.sharepoint.com</a></p>", body);
            // No Angular-style attributes or "{{ }}" bindings may survive the template rendering.
            Assert.DoesNotContain("ng-", body);
            Assert.DoesNotContain("{{", body);
            Assert.Equal(2, Regex.Matches(body, "attention16by16.gif").Count);
            // The factory yields null, so a non-null result can only be an entry the job left
            // under "Revision.Timerjob.LastRun".
            Assert.NotNull(Ioc.Resolve<ICacheManager>().ExecuteCached<object>(() => null, CacheDuration.Short, "Revision.Timerjob.LastRun"));
        }

        [Fact]
        public void TheContactIsThePageContactElseThePublishingContactElseTheEditor()
        {
            var mails = Run();

            var bob = mails.Single(m => (string)m["To"][0] == "bob@contoso.com");
            Assert.Equal(new[] { "Old news", "Rules" }, Rows(bob).Select(r => r[0]));   // overdue first; not the excluded content type
            Assert.Equal(1, Regex.Matches((string)bob["Body"], "attention16by16.gif").Count);
            var carl = mails.Single(m => (string)m["To"][0] == "carl@contoso.com");
            Assert.Equal(new[] { "Orphan", "Welcome" }, Rows(carl).Select(r => r[0]));
            Assert.DoesNotContain(mails, m => m.ToString().Contains("Canteen"));   // due in 5 days: not a mail day
        }
    }
}
