/*
 * Each test gets a fresh instance of this class, so the constructor starts the shared test program
 * and a CloudStandInServer on port 18140 with the Application Insights data, and Dispose stops
 * that server again. The configuration test also needs a directory on the GraphBaseUrl port, so it
 * starts a second server only while its request runs. It also makes sure the user has a Principal
 * row in the database. The import test runs the timer job, then reads only the log text written
 * after a saved offset. It checks that the rows were fetched and that the job then failed at
 * SqlConnection.Open.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Briretro.DAL.EF.DAL;
using Meldevia.CloudStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    // Analytics (005): the configuration route, and the Application Insights import over the cloud stand-in on port 18140
    // (Data/appinsights.json); the current principal needs the directory at the program's GraphBaseUrl, served from the same data.
    public class AnalyticsTests : IDisposable
    {
        private const string Ingrid = "ingrid.berg@contoso.com";
        /// <summary>
        /// The log file is shared with every other run. The import test reads it from an offset
        /// taken before the request, so older lines can't satisfy or break its checks.
        /// </summary>
        private static readonly string Log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App_Data", "logs", "meldevia.log");
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "appinsights.json");
        private readonly CloudStandInServer _cloud = new CloudStandInServer();

        public AnalyticsTests()
        {
            TestProgram.Start();
            _cloud.Start(18140, Data);
        }

        public void Dispose()
        {
            _cloud.Stop();
        }

        [Fact]
        public void GetAnalyticsConfigHandsOutTheKeyAndTheUsersPrincipalId()
        {
            // The principal row has to exist before the request, because the expected
            // user_loginname is this row's numeric ID.
            var ingrid = UserPrincipal(Ingrid);

            JObject config;
            using (var directory = new CloudStandInServer())
            {
                directory.Start(new Uri(ConfigurationManager.AppSettings["GraphBaseUrl"]).Port, Data);
                config = JObject.Parse(TestProgram.Send(HttpMethod.Get, "api/meldevia/analytics/GetAnalyticsConfig", Ingrid).Read());
            }

            Assert.Equal("5e1d7a9c-0000-4000-8000-00000000a1a1", (string)config["meldevia_instrumentationkey"]);
            Assert.Equal("", (string)config["meldevia_session_Id"]);   // Web API keeps no session state
            // user_loginname carries the principal ID as text, not the login name. For example, ID
            // 42 is expected as "42".
            Assert.Equal(ingrid.ToString(), (string)config["user_loginname"]);
            Assert.Equal("", (string)config["user_displayname"]);
        }

        [Fact]
        public void ApplicationInsightsDataImportFetchesTheRowsAndStopsAtSqlServer()
        {
            // Without a log file the offset is 0, so the whole file written by the run is read.
            var start = File.Exists(Log) ? new FileInfo(Log).Length : 0;

            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Get, "api/meldevia/365/timerjob/ApplicationInsightsDataImport/run").StatusCode);

            var lines = LogSince(start);
            Assert.Contains(lines, l => l.Contains("Importing AI data from query: pageViews | project itemId"));
            Assert.Contains(lines, l => l.Contains("Got 3 rows"));
            Assert.Contains(lines, l => l.Contains("Connecting to destination database"));
            Assert.DoesNotContain(lines, l => l.Contains("Ensuring database schema"));
            // All lines from the first one containing " ERROR " onward are joined again with '\n'.
            // This lets the exception name and the multi-line stack trace be matched as one text.
            var error = string.Join("\n", lines.SkipWhile(l => !l.Contains(" ERROR ")));
            Assert.Contains("System.Data.SqlClient.SqlException", error);   // no SQL Server: SqlConnection.Open in ImportAIData throws
            // The pattern requires the ImportAIData frame to come directly after the
            // SqlConnection.Open frame. Only whitespace, and the rest of the Open line, may sit
            // between them.
            Assert.Matches(@"at System\.Data\.SqlClient\.SqlConnection\.Open[^\n]*\n\s*at Analytics\.BLL\.TimerJobs\.ApplicationInsightsDataImport\.ImportAIData", error);
        }

        private static string[] LogSince(long start)
        {
            // FileShare.ReadWrite and Delete let the file open while the program's logger still
            // holds it for writing.
            using (var stream = new FileStream(Log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var reader = new StreamReader(stream))
            {
                stream.Position = start;
                // Splitting on '\n' leaves any '\r' at line ends. The Contains checks above don't
                // care.
                return reader.ReadToEnd().Split('\n');
            }
        }

        private static int UserPrincipal(string login)
        {
            using (var db = new MeldeviaContainer())
            {
                // An existing user row with this login is reused, and otherwise a new one is
                // added. The ID is read after SaveChanges, so a newly added row's generated key is
                // already filled in.
                var user = db.Principal.FirstOrDefault(p => p.LoginName == login && p.Type == PrincipalType.User)
                    ?? db.Principal.Add(new Principal { LoginName = login, DisplayName = login, Type = PrincipalType.User, LanguageTag = "en-us" });
                db.SaveChanges();
                return user.PrincipalID;
            }
        }
    }
}
