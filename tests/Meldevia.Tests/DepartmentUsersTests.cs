using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Meldevia.CloudStandIn;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    // People of Data/tenant.json; the Azure AD group "Nordic Team" (Maja Holm, Kim Sorensen) from Data/directory.json
    // on the cloud stand-in at the GraphBaseUrl of the tests (port 18050).
    public class DepartmentUsersTests
    {
        private const string Route = "api/meldevia/departmentusers";
        private const string NordicTeam = "b0000000-0000-4000-8000-000000000002";

        /// <summary>
        /// The status is checked before parsing, so a failed request reports its status rather than
        /// a JSON error.
        /// </summary>
        private static JArray Users(HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return (JArray)JObject.Parse(response.Read())["Users"];
        }

        private static string[] Names(JArray users) => users.Select(u => (string)u["Name"]).ToArray();

        [Fact]
        public void PeopleOfADepartmentOrAQueryComeSortedByNameWithTheExtraProperties()
        {
            TestProgram.Start();
            SharePointStandIn.Reload();

            // Repeating selectProperties passes several extra properties. Each one comes back
            // under ExtendedProperties, keyed by its name.
            var sales = Users(TestProgram.Send(HttpMethod.Get, Route + "?department=sales&selectProperties=w365Birthday&selectProperties=SPS-Location", "bob@contoso.com"));
            Assert.Equal(new[] { "Anna Berg", "Bob Dahl", "Dina Falk", "Erik Gran" }, Names(sales));
            Assert.Equal("+47 1001", (string)sales[0]["Phone"]);
            Assert.Equal("anna@contoso.com", (string)sales[0]["Email"]);
            Assert.Equal(new DateTime(2000, 12, 30), (DateTime)sales[0]["ExtendedProperties"]["w365Birthday"]);
            Assert.Equal("Oslo", (string)sales[0]["ExtendedProperties"]["SPS-Location"]);

            // useUsersDepartment takes the caller's own department, and Carl is alone in his.
            Assert.Equal(new[] { "Carl Eng" }, Names(Users(TestProgram.Send(HttpMethod.Get, Route + "?useUsersDepartment=true", "carl@contoso.com"))));
            Assert.Equal(new[] { "Ada Admin", "Anna Berg", "Carl Eng", "Dina Falk", "Erik Gran" }, Names(Users(TestProgram.Send(HttpMethod.Get, Route + "?query=Oslo", "bob@contoso.com"))));
            // A department narrows a query down to its people.
            Assert.Equal(new[] { "Carl Eng" }, Names(Users(TestProgram.Send(HttpMethod.Get, Route + "?query=Oslo&department=HR", "bob@contoso.com"))));
            // Neither a department nor a query: nobody comes back.
            Assert.Empty(Users(TestProgram.Send(HttpMethod.Get, Route + "?department=", "bob@contoso.com")));
            // A row's date that does not parse fails the request: no empty list is answered and cached.
            Assert.Equal(HttpStatusCode.InternalServerError, TestProgram.Send(HttpMethod.Get, Route + "?department=sales&selectProperties=w365HireDate", "bob@contoso.com").StatusCode);
        }

        [Fact]
        public void EnsureResolvesLoginsAndGroupMembersInTheGivenOrderOrByName()
        {
            TestProgram.Start();
            SharePointStandIn.Reload();
            var cloud = new CloudStandInServer();
            cloud.Start(18050, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "directory.json"));
            try
            {
                // The list mixes a user, a group id, a login nobody has and another user. The
                // unknown login is dropped from every answer.
                var logins = new JArray("dina@contoso.com", NordicTeam, "nobody@contoso.com", "anna@contoso.com").ToString();
                Func<string, string[]> ensure = order => Names(Users(TestProgram.Send(HttpMethod.Post, Route + "/ensure?showSelectedOrder=" + order, "bob@contoso.com", logins)));

                // By name, then (same logins, within the cache's time) in the given order: a group's members by login where the group stands.
                Assert.Equal(new[] { "Anna Berg", "Dina Falk", "Kim Sorensen", "Maja Holm" }, ensure("false"));
                // In the given order, the group's members take the group's place, between Dina and
                // Anna.
                Assert.Equal(new[] { "Dina Falk", "Kim Sorensen", "Maja Holm", "Anna Berg" }, ensure("true"));
                // Asking by name again shows the given order of the earlier call does not carry
                // over into the cached answer.
                Assert.Equal(new[] { "Anna Berg", "Dina Falk", "Kim Sorensen", "Maja Holm" }, ensure("false"));

                // An empty list of logins still answers 200 with no users.
                Assert.Empty(Users(TestProgram.Send(HttpMethod.Post, Route + "/ensure", "bob@contoso.com", "[]")));
            }
            finally
            {
                cloud.Stop();
            }
        }
    }
}
