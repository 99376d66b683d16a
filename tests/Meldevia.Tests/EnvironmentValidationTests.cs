/*
 * Tests the environment validation runner, both as the container builds it and over hand-picked
 * validations. The full run must report each validation once, with dependencies ahead of the
 * checks that need them. The duplicate-principal check is also driven end to end: twin principals
 * and their likes, comments, links and pushed-event rows are seeded, the check warns, Fix merges
 * them into the older principal, and a second run succeeds. Tests that build the runner from a
 * short list show that a failed or absent dependency stops the dependent check, and that an
 * exception in a check becomes a result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.EnvironmentValidation;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;
using Xunit;
using Status = Briretro.BLL.EnvironmentValidation.EnvironmentValidationStatus;

namespace Meldevia.Tests
{
    public class EnvironmentValidationTests
    {
        [Fact]
        public void TheRunnerRunsEveryValidationOnceDependenciesFirstAndTheLicenceFails()
        {
            TestProgram.Start();
            var results = Ioc.Resolve<EnvironmentValidationRunner>().Run(true);

            // The names are sorted so that only the set of eight validations is compared here; run
            // order is checked on its own below.
            Assert.Equal(new[] { "ValidateAppUrl", "ValidateBlobstorageConnection", "ValidateDBMeldeviaContainer", "ValidateDocumentationConnection",
                "ValidateLicense", "ValidateNoDuplicatePrincipalsExists", "ValidateTenantSiteUrl", "ValidateTimerjobsAreRunning" },
                results.Select(r => r.Name).OrderBy(n => n));
            // FindIndex returns positions in the result list, so blob storage must come before the
            // licence check it depends on.
            Assert.True(results.FindIndex(r => r.Name == "ValidateBlobstorageConnection") < results.FindIndex(r => r.Name == "ValidateLicense"));
            Assert.Equal(Status.Success, results.Single(r => r.Name == "ValidateBlobstorageConnection").Status);
            Assert.Equal(Status.Success, results.Single(r => r.Name == "ValidateNoDuplicatePrincipalsExists").Status);
            var licence = results.Single(r => r.Name == "ValidateLicense");
            Assert.Equal(Status.Failed, licence.Status);
            Assert.Equal("Status: Missing", licence.Message);
        }

        [Fact]
        public void TheDuplicatePrincipalsFixMergesUsersSharingALoginNameIntoTheFirst()
        {
            TestProgram.Start();
            // A fresh eight-character suffix gives each run its own login, so twins left by
            // earlier runs never add to this run's pair.
            var login = "twin." + Guid.NewGuid().ToString("N").Substring(0, 8) + "@contoso.com";
            var item = Guid.NewGuid().ToString("N");
            // The first call saves first, so kept gets the lower id; the fix is expected to keep
            // that first principal.
            int kept = Twin(login), merged = Twin(login), link;
            using (var db = new MeldeviaContainer())
            {
                // Both twins like the same item, and merged also likes a second one. After the
                // fix, kept must hold each target exactly once.
                db.Like.Add(new Like { TargetID = item, TargetType = PostType.NBItem, PrincipalID = kept, Timestamp = DateTime.Now });
                db.Like.Add(new Like { TargetID = item, TargetType = PostType.NBItem, PrincipalID = merged, Timestamp = DateTime.Now });
                db.Like.Add(new Like { TargetID = item + "-other", TargetType = PostType.NBItem, PrincipalID = merged, Timestamp = DateTime.Now });
                db.Comment.Add(new Comment { TargetID = item, TargetType = PostType.NBItem, Content = "Twin", AuthorID = merged, Status = CommentStatus.New, DatePosted = DateTimeOffset.Now });
                // SaveChanges must run before LinkID is read, because the database assigns the id,
                // and the viewer row below needs it.
                var pl = db.PL_Link.Add(new PL_Link { Name = "Twin link", PrincipalID = merged });
                db.SaveChanges();
                link = pl.LinkID;
                db.PL_LinkViewer.Add(new PL_LinkViewer { LinkID = link, PrincipalID = merged });
                db.SaveChanges();
                foreach (var table in PushedEvents)
                {
                    // Each pushed-events table gets one row per twin. The table names come from
                    // the fixed PushedEvents array and the ids are integers.
                    db.Database.ExecuteSqlCommand($"INSERT INTO {table} (PrincipalID) VALUES ({kept}), ({merged})");
                }
            }

            var runner = Ioc.Resolve<EnvironmentValidationRunner>();
            // Two principals that share a login raise a Warning rather than a failure, and that
            // Warning is what makes Fix applicable.
            Assert.Equal(Status.Warning, runner.Run(true).Single(r => r.Name == "ValidateNoDuplicatePrincipalsExists").Status);
            Assert.Equal(IssueFixResult.IssueFixStatus.Success, runner.Fix("ValidateNoDuplicatePrincipalsExists").Status);

            using (var db = new MeldeviaContainer())
            {
                // Only kept remains under the shared login; merged has been removed.
                Assert.Equal(new[] { kept }, db.Principal.Where(p => p.LoginName == login).Select(p => p.PrincipalID));
                Assert.Equal(new[] { item, item + "-other" }, db.Like.Where(l => l.PrincipalID == kept).Select(l => l.TargetID).OrderBy(t => t));
                Assert.Equal(new[] { kept, kept, kept }, new[] { db.Comment.Single(c => c.TargetID == item).AuthorID, db.PL_Link.Find(link).PrincipalID, db.PL_LinkViewer.Single(v => v.LinkID == link).PrincipalID });
                // The kept principal's pushed-event rows stay single.
                Assert.Equal(new[] { 1, 1 }, PushedEvents.Select(t => db.Database.SqlQuery<int>($"SELECT COUNT(*) FROM {t} WHERE PrincipalID = {kept}").Single()));
            }

            // Run again after the fix, the same check must find no duplicates left.
            Assert.Equal(Status.Success, runner.Run(true).Single(r => r.Name == "ValidateNoDuplicatePrincipalsExists").Status);
        }

        [Theory]
        [InlineData("https://contoso.sharepoint.com/", Status.Success)]
        [InlineData("https://contoso.sharepoint.com/sites/intranet/", Status.Warning)]
        [InlineData("https://contoso.sharepoint.com", Status.Failed)]
        [InlineData("contoso", Status.Failed)]
        public void TenantSiteUrlMustBeARootUrlEndingInASlash(string url, Status expected)
        {
            // The runner is built from this single validation, so no program start or container is
            // needed. A root URL with a trailing slash succeeds, a site path gives a Warning, and
            // a missing slash or a bare name fails.
            var result = new EnvironmentValidationRunner(new IEnvironmentValidation[] { new ValidateTenantSiteUrl(new Settings { ["TenantSiteUrl"] = url }) }).Run(false);

            Assert.Equal(expected, result.Single().Status);
        }

        [Fact]
        public void AValidationWhoseDependencyFailedIsNotRun()
        {
            TestProgram.Start();
            // The endpoint points at port 1 on the local host, so the blob connection check fails.
            var blob = new ValidateBlobstorageConnection(new Settings { ["StorageConnectionString"] = "BlobEndpoint=http://127.0.0.1:1/devstoreaccount1" });
            // The licence check is listed first, but the results show blob storage first, so the
            // runner orders dependencies itself.
            var results = new EnvironmentValidationRunner(new IEnvironmentValidation[] { new ValidateLicense(Ioc.Resolve<MeldeviaLicenseManager>()), blob }).Run(false);

            Assert.Equal(new[] { "ValidateBlobstorageConnection", "ValidateLicense" }, results.Select(r => r.Name));
            Assert.Equal(Status.Failed, results[0].Status);
            // Because its blob dependency failed, the licence check is reported without being run.
            Assert.Equal(Status.NotRunDueToFailureOfDependentTest, results[1].Status);
        }

        [Fact]
        public void AValidationWhoseDependencyIsNotThereIsNotRunAndAnExceptionIsReported()
        {
            TestProgram.Start();
            // Blob storage is not in this list, so the licence check's dependency cannot be found.
            var results = new EnvironmentValidationRunner(new IEnvironmentValidation[]
            {
                new ValidateLicense(Ioc.Resolve<MeldeviaLicenseManager>()),
                new ValidateDocumentationConnection(new Settings())
            }).Run(false);

            // A dependency that is absent from the list gets its own status, separate from one
            // that ran and failed.
            Assert.Equal(Status.NotRunDueToInvalidDependentTest, results.Single(r => r.Name == "ValidateLicense").Status);
            var exception = results.Single(r => r.Name == "ValidateDocumentationConnection");
            Assert.Equal(Status.UnhandledException, exception.Status);
            // With empty settings the documentation check throws, and the runner records the
            // exception's type name in the message instead of letting it escape.
            Assert.Contains("ArgumentNullException", exception.Message);
        }

        /// <summary>
        /// These two tables are reached only through raw SQL here; their names are inserted into
        /// the SQL text as they stand.
        /// </summary>
        private static readonly string[] PushedEvents = { "NB_Personal_PushedEvents", "NB_Personal_PushedEvent_Defaults" };

        /// <summary>
        /// Each twin is saved in its own context so that its database id is known before the next
        /// twin is added.
        /// </summary>
        private static int Twin(string login)
        {
            using (var db = new MeldeviaContainer())
            {
                var twin = db.Principal.Add(new Principal { LoginName = login, DisplayName = "Twin", Type = PrincipalType.User });
                db.SaveChanges();
                return twin.PrincipalID;
            }
        }

        /// <summary>
        /// A dictionary acting as the settings manager. Keys that are not present read as null
        /// through GetAppSetting, and every other member returns null.
        /// </summary>
        private class Settings : Dictionary<string, string>, IAppSettingsManager
        {
            public string AppUrl => GetAppSetting("AppUrl");
            public string ClientId => GetAppSetting("ClientId");
            public string GetAppSetting(string key) => TryGetValue(key, out var value) ? value : null;
            public string GetConnectionString(string name) => null;
            public IList<int> AllowedFileSizes => null;
            public IEnumerable<int> AllowedOembedSizes => null;
            public IEnumerable<string> AllowedImageTypes => null;
        }
    }
}
