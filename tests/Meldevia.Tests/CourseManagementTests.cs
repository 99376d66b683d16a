using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Text;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebApiFilters;
using Briretro.DAL.EF.DAL;
using BusinessApp.BLL.Managers;
using BusinessApp.Model;
using CourseManagement.BLL.Features;
using CourseManagement.BLL.Managers;
using CourseManagement.BLL.Objects;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;
using static Meldevia.Tests.BusinessAppData;
using CM = CourseManagement.BLL.Managers.CourseManagement;

using Briretro.DAL.EF.DAL;

namespace Meldevia.Tests
{
    // Course management (010) from the program's container, on a course made through BusinessApp: max 2 participants,
    // a waiting list, teacher Dora, starting in 10 days, sign-up until 5 days before.
    public class CourseManagementTests : IDisposable
    {
        /// <summary>
        /// Page is passed to every call as the course's details page URL. The template test shows
        /// it reused in mails, where the sign-up URL becomes Page plus "&amp;action=calinvite".
        /// </summary>
        private const string Admin = "anna@contoso.com", Bob = "bob@contoso.com", Carl = "carl@contoso.com", Teacher = "dora@contoso.com",
            Erik = "erik@contoso.com", Frank = "frank@contoso.com", Olaf = "olaf@contoso.com", Guest = "guest_fabrikam.com#EXT#@contoso.onmicrosoft.com",
            Page = "https://contoso.sharepoint.com/sites/courses/SitePages/Course.aspx?id=7";

        /// <summary>
        /// Started once per test instance in the field initializer, so it is already running before
        /// the constructor body and must be stopped in Dispose.
        /// </summary>
        private readonly Meldevia.CloudStandIn.CloudStandInServer _cloud = BusinessAppData.Start();
        /// <summary>
        /// Midnight UTC of today plus 10 days and 9 hours. The end is set 3 hours later and the
        /// deadline 5 days earlier, so sign-up is still open while the tests run.
        /// </summary>
        private readonly DateTime _start = DateTime.UtcNow.Date.AddDays(10).AddHours(9);
        private int _instanceId;
        private Guid _web;

        /// <summary>
        /// If CreateCourse throws, the instance is never handed to xUnit and its Dispose is never
        /// called. Dispose is therefore run here before rethrowing, so the server is stopped and
        /// the static paths are reset.
        /// </summary>
        public CourseManagementTests()
        {
            try
            {
                CreateCourse();
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private void CreateCourse()
        {
            // Each test gets its own outbox folder, so Mails and Mail see only the mail sent by
            // this test.
            SharePointStandIn.OutboxFolder = Path.Combine(TestProgram.DataFolder, "outbox-" + Guid.NewGuid().ToString("N"));
            // Other tests may have made these users before, without an email or with their directory name, and cached them.
            Ioc.Resolve<ICacheManager>().RemoveAll(string.Empty);
            foreach (var login in new[] { Admin, Bob, Carl, Teacher, Erik, Frank, Olaf, Guest })
            {
                PrincipalId(login);
                using (var db = new MeldeviaContainer())
                {
                    db.Database.ExecuteSqlCommand("UPDATE Principal SET Email = LoginName, DisplayName = LoginName WHERE LoginName = @login", new SqlParameter("@login", login));
                }
            }

            _instanceId = Instance(Admin).Id;
            // Location is defined on the instance, not the site type. This is why its key below
            // has no type and is skipped in the site-type loop, and why the listing test finds it
            // as the one metadata that is not site-type metadata.
            Call(HttpMethod.Post, "Instances/" + _instanceId + "/Metadata/false", Admin, new[] { new { Name = "W365CM_Location", Type = "text" } });
            var type = (int)Call(HttpMethod.Post, "SiteTypes/" + _instanceId + "/Create", Admin, "Course")["Id"];
            foreach (var role in new[] { "Teacher", "Organizer", "Participants", "WaitingList", "Attended" })
            {
                // Only the Teacher role gets a default principal, Dora. Organizer stays empty,
                // which is why [[Organizor.Name]] parses to an empty string in the template test.
                var teachers = role == "Teacher" ? new[] { new { PrincipalID = PrincipalId(Teacher) } } : null;
                Call(HttpMethod.Post, "SiteTypes/" + _instanceId + "/" + type + "/Roles", Admin, new { Name = role, InternalName = "W365CM_" + role, DefaultPrincipals = teachers });
            }

            // Each key is the metadata name and type joined by a colon, for example
            // "Deadline:datetime", which becomes W365CM_Deadline of type datetime.
            var values = new Dictionary<string, string>
            {
                ["MaxParticipants:number"] = "2", ["EnableWaitinglist:checkbox"] = "true", ["Startdate:datetime"] = _start.ToString("o"), ["Enddate:datetime"] = _start.AddHours(3).ToString("o"),
                ["Deadline:datetime"] = _start.AddDays(-5).ToString("o"), ["Status:select"] = "active", ["AllowCancelSignupAfterDeadline:checkbox"] = "true", ["Location:"] = "Room 4"
            };
            foreach (var field in values.Keys.Where(k => !k.EndsWith(":")))
            {
                Call(HttpMethod.Post, "SiteTypes/" + type + "/Metadata", Admin, new { Name = "W365CM_" + field.Split(':')[0], Type = field.Split(':')[1] });
            }

            // The prefix includes the instance id, for example "c3-" for instance 3.
            Call(HttpMethod.Post, "SiteTypes/" + _instanceId + "/" + type + "/RepositorySetting", Admin, new { RepositoryUrl = "https://contoso.sharepoint.com/sites/", Template = "STS#3", Prefix = "c" + _instanceId + "-" });
            // All eight values are sent with the new site, Location included, each named W365CM_
            // plus the part before the colon.
            var metadata = values.Select(v => new { MetadataDefinition = new { Name = "W365CM_" + v.Key.Split(':')[0] }, v.Value });
            _web = Guid.Parse((string)Call(HttpMethod.Post, "Sites", Admin, new { SiteTypeId = type, SiteName = "First aid", Metadata = metadata })["SharePointWebId"]);
            Courses(Admin).UpdateInstanceConfiguration(new Courses_InstanceConfiguration { InstanceId = _instanceId });
        }

        public void Dispose()
        {
            // Clears the acting user left in the logical call context by the last Courses or As
            // call.
            As(null);
            _cloud.Stop();
            SharePointStandIn.TenantFile = null;
            SharePointStandIn.OutboxFolder = null;
        }

        [Fact]
        public void ThreeSignUpTheThirdWaitsAndMovesInWhenOneCancels()
        {
            Assert.True(Courses(Bob).Signup(P(Bob), _instanceId, _web, Page, "See you").Success);
            Assert.True(Courses(Carl).Signup(P(Carl), _instanceId, _web, Page, "").Success);
            // Two places are filled, so Erik is refused with an error code rather than an
            // exception.
            Assert.Equal(SignupResponse.ErrorCodeNo.MaxParticipantsReached, Courses(Erik).Signup(P(Erik), _instanceId, _web, Page, "").ErrorCode);
            Assert.True(Courses(Erik).AddToWaitingList(P(Erik), _instanceId, _web, Page).Success);
            Assert.Equal(SignupResponse.ErrorCodeNo.ExistingUserInWaitingList, Courses(Erik).AddToWaitingList(P(Erik), _instanceId, _web, Page).ErrorCode);
            var info = Courses(Erik).GetCourseInfo(P(Erik), _instanceId, _web);
            // Erik is on the waiting list but not signed up, and he is reported as next on it.
            Assert.Equal(new object[] { 2, 2, true, false, Erik }, new object[] { info.NumberOfParticipants, info.MaxNumberOfParticipants, info.EnableWaitingList, info.CurrentUserIsSignedup, info.NextOnWaitingList.LoginName });

            Assert.True(Courses(Bob).CancelSignup(P(Bob), _instanceId, _web, Page, "").Success);
            var course = Courses(Admin).GetSiteData(P(Admin), _web, Page);
            // Cancelling Bob's place moves Erik from the waiting list into the participants,
            // leaving the list empty.
            Assert.Equal(new[] { Carl, Erik }, course.ParticipantsRole.Principals.Select(p => p.LoginName));
            Assert.Empty(course.WaitingListRole.Principals);
            Assert.True(Courses(Erik).IsAlreadySignedUp(P(Erik), _instanceId, _web));

            // The mails: sign-up with the invitation, the message to the teacher, waiting list, moved in, cancelled.
            var invite = Ics(Mail(Bob, "First aid: you are signed up"));
            Assert.Contains("METHOD:REQUEST", invite);
            // _start has a UTC kind and its time is 09:00, so the expected line ends in
            // "T090000Z".
            Assert.Contains("DTSTART:" + _start.ToString("yyyyMMddTHHmmssZ"), invite);
            Assert.Contains("LOCATION:Room 4", invite);
            Assert.Contains("ORGANIZER;CN=dora@contoso.com:mailto:dora@contoso.com", invite);
            Assert.Contains("ATTENDEE;CN=bob@contoso.com:mailto:bob@contoso.com", invite);
            // Bob's sign-up message reaches the teacher wrapped in a paragraph.
            Assert.Contains("<p>See you</p>", (string)Mail(Teacher, "a message from bob@contoso.com")["Body"]);
            Assert.Contains("waiting list", (string)Mail(Erik, "you are on the waiting list")["Body"]);
            Assert.Contains("ATTENDEE;CN=erik@contoso.com", Ics(Mail(Erik, "First aid: a place is yours")));
            Assert.Contains("erik@contoso.com", (string)Mail(Teacher, "erik@contoso.com moved from the waiting list")["Body"]);
            Assert.Contains("METHOD:CANCEL", Ics(Mail(Bob, "your sign-up is cancelled")));
        }

        [Fact]
        public void GuestsLatecomersAndOthersCancellingAreRefused()
        {
            // External users are refused with a thrown SignupException, not with an unsuccessful
            // response.
            Assert.Equal(SignupException.ErrorType.ExternalUsersNotAllowed, Assert.Throws<SignupException>(() => Courses(Guest).Signup(P(Guest), _instanceId, _web, Page, "")).Error);
            Assert.True(Courses(Guest).GetCurrentUserInfo(_instanceId).IsExternal);
            Assert.Throws<UnauthorizedAccessException>(() => Courses(Bob).UpdateInstanceConfiguration(new Courses_InstanceConfiguration { InstanceId = _instanceId }));
            Assert.True(Courses(Bob).Signup(P(Bob), _instanceId, _web, Page, "").Success);
            // Bob, already signed up, may not sign up Carl, and this is refused by exception with
            // SignupNotAllowed.
            Assert.Equal(SignupException.ErrorType.SignupNotAllowed, Assert.Throws<SignupException>(() => Courses(Bob).Signup(P(Carl), _instanceId, _web, Page, "")).Error);

            // Cancelling after the deadline is allowed here, but only for one's own sign-up.
            As(Admin);
            var sites = Ioc.Resolve<ISiteManager>();
            sites.UpdateSiteMetadata(sites.GetSiteById(_web), "W365CM_Deadline", DateTime.UtcNow.AddDays(-1).ToString("o"));
            Assert.Equal(SignupException.ErrorType.RegistrationDeadlinePassed, Assert.Throws<SignupException>(() => Courses(Frank).Signup(P(Frank), _instanceId, _web, Page, "")).Error);
            // Carl cancelling Bob's sign-up fails as an unsuccessful response. Bob's own
            // cancellation then succeeds because AllowCancelSignupAfterDeadline is true, and the
            // admin can still sign up Frank after the deadline.
            Assert.False(Courses(Carl).CancelSignup(P(Bob), _instanceId, _web, Page, "").Success);
            Assert.True(Courses(Bob).CancelSignup(P(Bob), _instanceId, _web, Page, "").Success);
            Assert.True(Courses(Admin).Signup(P(Frank), _instanceId, _web, Page, "").Success);
        }

        [Fact]
        public void AdministratorsSignUpOthersMarkAttendanceMailShareCancelAndDelete()
        {
            Assert.All(Courses(Admin).SignupOthers(new List<string> { Bob, Carl }, _instanceId, _web, Page, "Two from sales"), r => Assert.True(r.Success));
            Assert.Contains("ATTENDEE;CN=carl@contoso.com", Ics(Mail(Carl, "anna@contoso.com signed you up")));
            Assert.Contains("Two from sales", (string)Mail(Teacher, "a message from anna@contoso.com")["Body"]);
            // Only the administrator may mark attendance; Bob's attempt throws.
            Assert.Throws<UnauthorizedAccessException>(() => Courses(Bob).AddToAttendedList(P(Carl), _instanceId, _web));
            Assert.True(Courses(Admin).AddToAttendedList(P(Carl), _instanceId, _web));
            Assert.Equal(Carl, Courses(Admin).GetSiteData(P(Admin), _web, Page).AttendedRole.Principals.Single().LoginName);
            Assert.True(Courses(Admin).RemoveFromAttendedList(P(Carl), _instanceId, _web));
            Assert.Empty(Courses(Admin).GetSiteData(P(Admin), _web, Page).AttendedRole.Principals);
            Assert.True(Courses(Erik).AddToWaitingList(P(Erik), _instanceId, _web, Page).Success);
            Assert.True(Courses(Erik).RemoveFromWaitingList(P(Erik), _instanceId, _web).Success);
            Assert.Null(Courses(Erik).GetCourseInfo(P(Erik), _instanceId, _web).NextOnWaitingList);

            // Invitations again to every participant; a personalised mail with the invitation; a plain one in BCC; a share.
            Assert.Equal(new[] { Bob, Carl }, Courses(Admin).NotifyNewSignups(_instanceId, _web, Page).Where(r => r.Success).Select(r => r.LoginName));
            // Bob now has two "signed you up" mails, one from SignupOthers and one from
            // NotifyNewSignups. They are counted here because Mail requires exactly one match.
            Assert.Equal(2, Mails().Count(m => m["To"].Single().ToString() == Bob && ((string)m["Subject"]).Contains("signed you up")));
            Courses(Admin).SendEmailToParticipants(_web, new MailGenerator.GeneratedEmail { Subject = "Bring [[Course.Location]]", Body = "Hi [[Participant.Email]]" }, false, Page);
            Assert.Equal("Hi carl@contoso.com", (string)Mail(Carl, "Bring Room 4")["Body"]);
            Assert.Contains("METHOD:REQUEST", Ics(Mail(Bob, "Bring Room 4")));
            Courses(Admin).SendEmail(_web, "No parking", "Parking", new[] { P(Bob), P(Carl) }, Page);
            // A single mail carries both recipients in BCC, in the order given.
            Assert.Equal(new[] { Bob, Carl }, Mails().Single(m => (string)m["Subject"] == "Parking")["BCC"].Values<string>());
            Courses(Bob).Share(_web, new[] { P(Erik) }, "Worth it", Page);
            Assert.Contains("<p>Dear erik@contoso.com,</p><p>Worth it</p>", (string)Mail(Erik, "bob@contoso.com recommends First aid")["Body"]);

            // The invitation file, a re-sent cancellation, the course cancelled (participants mailed) and deleted.
            Assert.Contains("UID:" + _web, Courses(Bob).GetCalendarInviteContent(P(Bob), _instanceId, _web, Page, out var fileName, CM.actionType.signup));
            Assert.Equal("First aid.ics", fileName);
            Assert.True(Courses(Bob).SendCancelSignupCalInvite(_web, new CM.SendCalendarMessage.Command { DetailsPageUrl = Page }));
            Assert.Throws<UnauthorizedAccessException>(() => Courses(Bob).Cancel(_web, false, "", "", Page));
            // Passing true mails the participants. The subject template resolves to "Cancelled:
            // First aid" and the mail carries a cancelling invitation.
            Courses(Admin).Cancel(_web, true, "Cancelled: [[Course.Name]]", "Sorry", Page);
            Assert.Contains("METHOD:CANCEL", Ics(Mail(Carl, "Cancelled: First aid")));
            Assert.Equal(CourseStatus.cancelled, Courses(Admin).GetCourseInfo(P(Admin), _instanceId, _web).Status);
            Assert.Throws<UnauthorizedAccessException>(() => Courses(Bob).Delete(_instanceId, _web));
            Courses(Admin).Delete(_instanceId, _web);
            // After deletion, looking up the site by its web id throws ArgumentException.
            Assert.Throws<ArgumentException>(() => Ioc.Resolve<ISiteManager>().GetSiteById(_web));
        }

        [Fact]
        public void TemplatesFillTheCourseVariables()
        {
            Courses(Bob).Signup(P(Bob), _instanceId, _web, Page, "");
            var data = Courses(Bob).GetSiteData(P(Bob), _web, Page, _instanceId);
            var mails = Ioc.Resolve<MailGenerator>();
            // Traced field by field: course name, location, Bob's address, Dora's address, an
            // empty organizer name, the passed message "Hi", the start formatted in UTC, Page with
            // "&action=calinvite", and the web id.
            Assert.Equal("First aid|Room 4|bob@contoso.com|dora@contoso.com||Hi|" + _start.ToString("dd.MM.yyyy HH:mm") + "|" + Page + "&action=calinvite|" + _web,
                mails.ParseVariables("[[Course.Name]]|[[Course.Location]]|[[Participant.Email]]|[[Teacher.Email]]|[[Organizor.Name]]|[[Message]]|[[Course.W365CM_Startdate::dd.MM.yyyy HH:mm::utc]]|[[Calendar.SignupUrl]]|[[Course.GUID]]", data, null, "Hi"));
            Assert.Equal("First aid: you are signed up", mails.GetSignUp(data).Subject);
            // The edit version keeps [[Participant.Name]] unfilled while putting the passed text
            // "Join" into the body.
            Assert.Contains("<p>Dear [[Participant.Name]],</p><p>Join</p>", mails.GetGeneratedEmailForEdit(MailGenerator.EmailTemplate.Share, data, "Join").Body);
        }

        [Fact]
        public void TheParticipantsAreExportedAsCsvWithTranslatedHeaders()
        {
            Courses(Admin).SignupOthers(new List<string> { Olaf, Bob }, _instanceId, _web, Page, "");
            // The export asks for Danish (da-dk), which gives the translated column headers
            // checked below.
            var csv = Ioc.Resolve<IGetRolePrincipalsAsCsv>().Get(new GetRolePrincipalsAsCsv.Query { SiteId = _web, RoleInternalName = "W365CM_Participants", SPLanguage = "da-dk" });
            Assert.Equal("First aid", csv.SiteName);
            var lines = csv.ParticipantsCSV.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Fields are quoted and separated by semicolons. The first line holds the headers.
            Assert.Equal("\"Brugernavn\";\"Navn\";\"E-mail\";\"Afdeling\";\"Lokation\";\"Telefon\"", lines[0]);
            // The data lines are sorted before comparing, so only their content is checked, not
            // their order. A quote inside a value is doubled, as in Olaf ""Ole"".
            Assert.Equal(new[]
            {
                "\"i:0#.f|membership|bob@contoso.com\";\"Bob Dahl\";\"bob@contoso.com\";\"\";\"\";\"\"",
                "\"i:0#.f|membership|olaf@contoso.com\";\"Olaf \"\"Ole\"\" O'Brien\";\"olaf@contoso.com\";\"Sales\";\"\";\"+45 1234\""
            }, lines.Skip(1).OrderBy(l => l));
        }

        [Fact]
        public void TheCourseListingFiltersTheInstancesCourses()
        {
            Courses(Bob).Signup(P(Bob), _instanceId, _web, Page, "");
            // Filters by name, a start date later than now and Bob as participant, sorts by start
            // date descending and searches for "room". Only this course matches, giving a total
            // count of 1.
            var listing = Ioc.Resolve<GetFilteredSitesQuery>().GetSites(_instanceId, 0, 10, new[] { "Name=First aid" }, new[] { "W365CM_Startdate>" + DateTime.UtcNow.ToString("o") },
                new[] { "W365CM_Participants=" + Bob }, "W365CM_Startdate desc", null, "\"room\"").Result;
            var course = listing.Sites.Single();
            Assert.Equal(new object[] { "First aid", _web, 1 }, new object[] { course.Name, course.SharePointWebId, listing.TotalCount });
            var participants = listing.Roles.Single(r => r.InternalName == "W365CM_Participants");
            // The listing lists role principals by id only, so Bob is found through the listing's
            // principal list.
            var principalId = course.Roles.Single(r => r.Id == participants.Id).RolePrincipals.Single().PrincipalId;
            Assert.Equal(Bob, listing.Principals.Single(p => p.PrincipalID == principalId).LoginName);
            Assert.Equal(new[] { "W365CM_Location" }, listing.MetadataDefinitions.Where(d => !d.IsSitetypeMetadata).Select(d => d.Name));
            // Carl is not signed up, so filtering the participants role by him returns no course.
            Assert.Empty(Ioc.Resolve<GetFilteredSitesQuery>().GetSites(_instanceId, 0, 10, null, null, new[] { "W365CM_Participants=" + Carl }, null, null, "").Result.Sites);
        }

        private static void As(string login)
        {
            // The acting user is read through this logical call-context header, so a null login
            // clears it.
            CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, login);
        }

        // The sign-up engine as a request of the user would get it.
        private static CM Courses(string login)
        {
            // Sets the acting user before resolving, so the returned engine acts as that user. Bob
            // is refused the configuration update that the admin is allowed.
            As(login);
            return Ioc.Resolve<CM>();
        }

        private static PrincipalDto P(string login)
        {
            return Ioc.Resolve<IPrincipalManager>().EnsurePrincipal(login);
        }

        private static List<JObject> Mails()
        {
            var folder = SharePointStandIn.OutboxFolder;
            // Files are read in name order, each parsed as one mail. If the folder is missing
            // because nothing was sent yet, the list is empty.
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).Select(f => JObject.Parse(System.IO.File.ReadAllText(f))).ToList() : new List<JObject>();
        }

        private static JObject Mail(string to, string subject)
        {
            // Single requires exactly one mail to that recipient whose subject contains the
            // fragment. A fragment matching two mails, or none, fails the test.
            return Mails().Single(m => m["To"].Values<string>().Contains(to) && ((string)m["Subject"]).Contains(subject));
        }

        private static string Ics(JObject mail)
        {
            // The mail must have exactly one attachment. Its content is base64 and is decoded as
            // UTF-8 text.
            return Encoding.UTF8.GetString(Convert.FromBase64String((string)mail["Attachments"].Single()["Content"]));
        }
    }
}
