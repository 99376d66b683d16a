using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.SmartWords;
using Briretro.BLL.WebApiFilters;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    public class SharePointPlatformTests
    {
        [Fact]
        public void AMailSentLandsInTheOutboxWithItsBccAndAttachments()
        {
            TestProgram.Start();
            // A GUID in the subject singles out this mail among files other tests leave in the
            // same outbox.
            var subject = "Agenda " + Guid.NewGuid();
            var settings = new EmailSettings { To = new[] { "anna@contoso.com" }, BCC = new List<string> { "bob@contoso.com" }, Subject = subject, Body = "<p>Hi</p>" };
            // The attachment bytes come back base64-encoded in the JSON mail and are decoded in
            // the last assertion.
            settings.Attachments.Add(new Attachment(new MemoryStream(Encoding.UTF8.GetBytes("10:00 start")), "agenda.txt", "text/plain"));

            Ioc.Resolve<IEmailSender>().SendEmail(settings);

            // This is the default outbox beside the test assemblies, not the per-test folder
            // RevisionTimerjobTests sets.
            var outbox = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outbox");
            var mail = Directory.GetFiles(outbox).Select(f => JObject.Parse(System.IO.File.ReadAllText(f))).Single(m => (string)m["Subject"] == subject);
            Assert.Equal("meldevia@contoso.com", (string)mail["From"]);
            Assert.Equal(new[] { "anna@contoso.com" }, mail["To"].Values<string>());
            Assert.Equal(new[] { "bob@contoso.com" }, mail["BCC"].Values<string>());
            Assert.Equal("<p>Hi</p>", (string)mail["Body"]);
            Assert.Equal("agenda.txt", (string)mail["Attachments"][0]["Name"]);
            Assert.Equal("10:00 start", Encoding.UTF8.GetString(Convert.FromBase64String((string)mail["Attachments"][0]["Content"])));
        }

        [Fact]
        public void SmartWordsAreReplacedWithTheCurrentUsersDepartment()
        {
            TestProgram.Start();
            // The principal header in the logical call context is how services learn the current
            // user outside a request. The finally block clears it, so later code on this context
            // does not act as this user.
            CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, "anna@contoso.com");
            try
            {
                // Known smart words match in any letter case ("[DepartmentName]",
                // "[departmenturl]"); an unknown bracketed word is left as written.
                Assert.Equal("Sales: https://contoso.sharepoint.com/sites/sales [unknown]",
                    Ioc.Resolve<ISmartWords>().ReplaceWithSmartWord("[DepartmentName]: [departmenturl] [unknown]"));
                Assert.Equal("Anna Berg", Ioc.Resolve<IUserInfo>().DisplayName);
            }
            finally
            {
                CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, null);
            }
        }

        [Fact]
        public void ProfilePicturesGoThroughTheProgramsProxy()
        {
            TestProgram.Start();
            var pictures = Ioc.Resolve<ProfilePictureManager>();
            // The target URL is form-encoded: the space becomes '+' and escapes use lowercase hex
            // ("%3a", "%2f"). The result sits under the program's own address and port.
            Assert.Equal("http://127.0.0.1:8080/api/meldevia/365/profileimage?url=https%3a%2f%2fx%2fa+b.jpg", pictures.GetProxyUrl("https://x/a b.jpg"));
            // The account overload encodes '@' as "%40" and passes the host site as SPHostUrl.
            Assert.Equal("http://127.0.0.1:8080/api/meldevia/365/profileimage?accountName=anna%40contoso.com&SPHostUrl=https%3a%2f%2fx",
                pictures.GetProxyUrl("anna@contoso.com", "https://x"));
        }

        [Fact]
        public void SearchPagesThroughAllResultsAndFindsUsersByLogin()
        {
            TestProgram.Start();
            SharePointStandIn.Reload();
            var search = Ioc.Resolve<ISearchManager>();
            using (var ctx = Ioc.Resolve<ISharepointContextFactory>().GetAppOnlyClientContext())
            {
                const string query = "W365ContactOWSUSER:\"anna@contoso.com\"";
                // GetByQuery returns only one page: start row 0 with a page size of 2 gives 2 of
                // the 4 matches.
                Assert.Equal(2, search.GetByQuery(query, new List<string> { "Title" }, ctx, 0, 2).Count());
                // With the same page size of 2, GetAllResultsByQuery keeps fetching pages until
                // all four titles are read, in result order.
                Assert.Equal(new[] { "Home", "Policy", "Holidays", "Team" }, search.GetAllResultsByQuery(query, new List<string> { "Title" }, ctx, 0, 2, false).Select(r => r["Title"]));
            }

            // The input mixes a claims login, an unknown address and a plain e-mail. The unknown
            // one is dropped, and the found users keep their input order.
            var users = search.GetUsers(new[] { "i:0#.f|membership|carl@contoso.com", "nobody@contoso.com", "anna@contoso.com" }, null);
            Assert.Equal(new[] { "Carl Eng|HR|Oslo|carl@contoso.com", "Anna Berg|Sales|Oslo|anna@contoso.com" },
                users.Select(u => string.Join("|", u.Name, u.Department, u.Location, u.Email)));
        }
    }
}
