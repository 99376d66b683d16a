using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.EnvironmentValidation;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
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

            Assert.Equal(new[] { "ValidateAppUrl", "ValidateBlobstorageConnection", "ValidateDBMeldeviaContainer", "ValidateDocumentationConnection",
                "ValidateLicense", "ValidateNoDuplicatePrincipalsExists", "ValidateTenantSiteUrl", "ValidateTimerjobsAreRunning" },
                results.Select(r => r.Name).OrderBy(n => n));
            Assert.True(results.FindIndex(r => r.Name == "ValidateBlobstorageConnection") < results.FindIndex(r => r.Name == "ValidateLicense"));
            Assert.Equal(Status.Success, results.Single(r => r.Name == "ValidateBlobstorageConnection").Status);
            Assert.Equal(Status.Success, results.Single(r => r.Name == "ValidateNoDuplicatePrincipalsExists").Status);
            var licence = results.Single(r => r.Name == "ValidateLicense");
            Assert.Equal(Status.Failed, licence.Status);
            Assert.Equal("Status: Missing", licence.Message);
        }

        [Theory]
        [InlineData("https://contoso.sharepoint.com/", Status.Success)]
        [InlineData("https://contoso.sharepoint.com/sites/intranet/", Status.Warning)]
        [InlineData("https://contoso.sharepoint.com", Status.Failed)]
        [InlineData("contoso", Status.Failed)]
        public void TenantSiteUrlMustBeARootUrlEndingInASlash(string url, Status expected)
        {
            var result = new EnvironmentValidationRunner(new IEnvironmentValidation[] { new ValidateTenantSiteUrl(new Settings { ["TenantSiteUrl"] = url }) }).Run(false);

            Assert.Equal(expected, result.Single().Status);
        }

        [Fact]
        public void AValidationWhoseDependencyFailedIsNotRun()
        {
            TestProgram.Start();
            var blob = new ValidateBlobstorageConnection(new Settings { ["StorageConnectionString"] = "BlobEndpoint=http://127.0.0.1:1/devstoreaccount1" });
            var results = new EnvironmentValidationRunner(new IEnvironmentValidation[] { new ValidateLicense(Ioc.Resolve<MeldeviaLicenseManager>()), blob }).Run(false);

            Assert.Equal(new[] { "ValidateBlobstorageConnection", "ValidateLicense" }, results.Select(r => r.Name));
            Assert.Equal(Status.Failed, results[0].Status);
            Assert.Equal(Status.NotRunDueToFailureOfDependentTest, results[1].Status);
        }

        [Fact]
        public void AValidationWhoseDependencyIsNotThereIsNotRunAndAnExceptionIsReported()
        {
            TestProgram.Start();
            var results = new EnvironmentValidationRunner(new IEnvironmentValidation[]
            {
                new ValidateLicense(Ioc.Resolve<MeldeviaLicenseManager>()),
                new ValidateDocumentationConnection(new Settings())
            }).Run(false);

            Assert.Equal(Status.NotRunDueToInvalidDependentTest, results.Single(r => r.Name == "ValidateLicense").Status);
            var exception = results.Single(r => r.Name == "ValidateDocumentationConnection");
            Assert.Equal(Status.UnhandledException, exception.Status);
            Assert.Contains("ArgumentNullException", exception.Message);
        }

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
