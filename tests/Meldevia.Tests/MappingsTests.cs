/*
 * Tests the export/import mappings route over HTTP, where a POST replaces the whole list of source
 * and target pairs and a GET returns it under Mappings with a version header. The second test
 * changes the owner setting through ISqlSettingsManager to show that access depends on it, and
 * resets that setting to null in finally so that later tests see no owner.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    public class MappingsTests
    {
        private const string Route = "api/meldevia/exportimport/v1/mappings";
        private const string Developer = "dev@contoso.com", Reader = "bob@contoso.com";

        /// <summary>
        /// Returns the Mappings array of a GET made as the given user, after asserting OK.
        /// </summary>
        private static JArray Mappings(string user)
        {
            var response = TestProgram.Send(HttpMethod.Get, Route, user);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (JArray)JObject.Parse(response.Read())["Mappings"];
        }

        [Fact]
        public void TheMappingsAreReadAndReplaced()
        {
            TestProgram.Start();
            var first = "{\"Mappings\":[{\"Source\":\"https://fabrikam.sharepoint.com/sites/hr\",\"Target\":\"https://contoso.sharepoint.com/sites/hr\"},"
                + "{\"Source\":\"fabrikam.com\",\"Target\":\"contoso.com\"}]}";
            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Post, Route, Developer, first).StatusCode);
            Assert.Equal(new[] { "https://fabrikam.sharepoint.com/sites/hr>https://contoso.sharepoint.com/sites/hr", "fabrikam.com>contoso.com" },
                Mappings(Developer).Select(m => m["Source"] + ">" + m["Target"]));

            // A second POST replaces the whole list rather than adding to it, so the two pairs
            // give way to the single a>b.
            Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Post, Route, Developer, "{\"Mappings\":[{\"Source\":\"a\",\"Target\":\"b\"}]}").StatusCode);
            Assert.Equal(new[] { "a>b" }, Mappings(Developer).Select(m => m["Source"] + ">" + m["Target"]));
            // The GET answer carries the API version in the X-Meldevia-API-Version header.
            Assert.Equal("ExportImport 1.0.0.0", TestProgram.Send(HttpMethod.Get, Route, Developer).Headers.GetValues("X-Meldevia-API-Version").Single());
        }

        [Fact]
        public void OnlyDevelopersMayUseTheMappingsUnlessTheDatabaseBelongsToAnotherApplication()
        {
            TestProgram.Start();
            var settings = Ioc.Resolve<ISqlSettingsManager>();
            try
            {
                // Before the owner setting is changed here, a reader is refused both reading and
                // writing the mappings.
                Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Get, Route, Reader).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Post, Route, Reader, "{\"Mappings\":[]}").StatusCode);

                // With the database owned by this application's own ClientId, the reader is still
                // refused while a developer may read.
                settings.AddOrUpdateSettings(AppLifeCycleManager.OwnerSettingKey, Ioc.Resolve<IAppSettingsManager>().ClientId);
                Assert.Equal(HttpStatusCode.Forbidden, TestProgram.Send(HttpMethod.Get, Route, Reader).StatusCode);
                Mappings(Developer);

                // A database merged in from another application: everyone may set the mappings.
                settings.AddOrUpdateSettings(AppLifeCycleManager.OwnerSettingKey, "0f0f0f0f-0000-0000-0000-000000000002");
                Assert.Equal(HttpStatusCode.OK, TestProgram.Send(HttpMethod.Post, Route, Reader, "{\"Mappings\":[{\"Source\":\"x\",\"Target\":\"y\"}]}").StatusCode);
                Assert.Equal("x", (string)Mappings(Reader).Single()["Source"]);
            }
            finally
            {
                // Reset even when an assertion fails, so no other test sees a foreign owner.
                settings.AddOrUpdateSettings(AppLifeCycleManager.OwnerSettingKey, null);
            }
        }
    }
}
