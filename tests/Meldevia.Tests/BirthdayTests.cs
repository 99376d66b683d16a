/*
 * Two tests call the birthday route as different users, with the users' department and location
 * flags in various combinations. They compare the names returned with a list computed here from
 * the same five birthdays and the same day window. The third test builds BirthdayManager directly
 * and checks the search query strings it produces on both sides of the year end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using Birthday.BLL.Manager;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    public class BirthdayTests
    {
        // The five people of Data/tenant.json with a birthday: name, department, location, birthday (month, day).
        private static readonly (string Name, string Department, string Location, int Month, int Day)[] People =
        {
            ("Anna Berg", "Sales", "Oslo", 12, 30), ("Bob Dahl", "Sales", "Copenhagen", 1, 2), ("Carl Eng", "HR", "Oslo", 12, 31),
            ("Dina Falk", "Sales", "Oslo", 1, 3), ("Erik Gran", "Sales", "Oslo", 1, 20)
        };

        // The people whose next birthday falls in [today, today + days), soonest first.
        private static string[] Expected(int days, Func<(string Name, string Department, string Location, int Month, int Day), bool> filter)
        {
            var today = DateTime.Now.Date;
            // The next birthday is this year's date unless that date is already past, in which
            // case it is next year's. For example, on 31 December a 2 January birthday becomes 2
            // January of next year, while a 31 December birthday stays today and counts.
            Func<int, int, DateTime> next = (m, d) => new DateTime(today.Year, m, d) < today ? new DateTime(today.Year + 1, m, d) : new DateTime(today.Year, m, d);
            return People.Where(filter).Select(p => new { p.Name, Next = next(p.Month, p.Day) })
                .Where(p => p.Next < today.AddDays(days)).OrderBy(p => p.Next).Select(p => p.Name).ToArray();
        }

        private static string[] Birthdays(int days, string user, string options)
        {
            // sourceId and managedProp are sent as the literal text "undefined".
            var response = TestProgram.Send(HttpMethod.Get, "api/meldevia/birthday?plusDays=" + days + "&sourceId=undefined&managedProp=undefined&" + options, user);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            var persons = (JArray)JObject.Parse(response.Read())["persons"];
            // Every person's PictureURL must point at the program's own profileimage route.
            Assert.All(persons, p => Assert.StartsWith("http://127.0.0.1:8080/api/meldevia/365/profileimage?url=", (string)p["PictureURL"]));
            return persons.Select(p => (string)p["Name"]).ToArray();
        }

        [Fact]
        public void BirthdaysAcrossTheYearEndAreFilteredByTheUsersDepartmentOrLocation()
        {
            TestProgram.Start();
            SharePointStandIn.Reload();
            var today = DateTime.Now.Date;
            // Up to 4 January: across the year end, except on 1-3 January.
            var days = (new DateTime(today.DayOfYear > 3 ? today.Year + 1 : today.Year, 1, 4) - today).Days;

            // Day count example: on 20 December the window runs to 4 January, which is 15 days. On
            // 2 January it is 2 days, to this year's 4 January. On 4 January it runs to next
            // year's 4 January. In every case, the Sales birthday on 3 January falls inside. The
            // HR birthday is kept out only by the department filter.
            var sales = Birthdays(days, "anna@contoso.com", "useUsersDepartment=true&useUsersLocation=false");
            Assert.Equal(Expected(days, p => p.Department == "Sales"), sales);
            Assert.Contains("Dina Falk", sales);
            Assert.DoesNotContain("Carl Eng", sales);

            // Here both user flags are off, so only the explicit location narrows the list. The
            // next call turns both flags on, so the caller's own department and location (Sales,
            // Copenhagen) apply together.
            var oslo = Birthdays(days, "bob@contoso.com", "useUsersDepartment=false&useUsersLocation=false&location=Oslo");
            Assert.Equal(Expected(days, p => p.Location == "Oslo"), oslo);
            Assert.Equal(Expected(days, p => p.Department == "Sales" && p.Location == "Copenhagen"),
                Birthdays(days, "bob@contoso.com", "useUsersDepartment=true&useUsersLocation=true"));
        }

        [Fact]
        public void APersonsPictureUrlAnswersThePictureAndAnUnknownAccountNotFound()
        {
            TestProgram.Start();
            SharePointStandIn.Reload();
            // 400 days covers every birthday, so the person needed below is always in the result.
            var persons = JObject.Parse(TestProgram.Send(HttpMethod.Get, "api/meldevia/birthday?plusDays=400&sourceId=undefined&managedProp=undefined&useUsersDepartment=false&useUsersLocation=false", "bob@contoso.com").Read())["persons"];
            var pictureUrl = (string)persons.Single(p => (string)p["Name"] == "Anna Berg")["PictureURL"];

            // The host prefix is stripped so the URL can go through TestProgram.Send as a relative
            // route.
            var picture = TestProgram.Send(HttpMethod.Get, pictureUrl.Replace("http://127.0.0.1:8080/", ""), "bob@contoso.com");
            Assert.Equal(HttpStatusCode.OK, picture.StatusCode);
            Assert.Equal("image/jpeg", picture.Content.Headers.ContentType.MediaType);
            var tenant = JObject.Parse(System.IO.File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "tenant.json")));
            // The JSONPath filter finds the thumbnail file's entry anywhere in tenant.json. The
            // response bytes must equal its base64 content, decoded.
            Assert.Equal(Convert.FromBase64String((string)tenant.SelectToken("$..[?(@.name == 'anna_contoso_com_MThumb.jpg')].contentBase64")), picture.Content.ReadAsByteArrayAsync().Result);

            // An account with no profile must give 404 rather than an empty image.
            var unknown = TestProgram.Send(HttpMethod.Get, "api/meldevia/365/profileimage?accountName=nobody%40contoso.com&SPHostUrl=https%3a%2f%2fcontoso.sharepoint.com", "bob@contoso.com");
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);
        }

        [Fact]
        public void TheBirthdayQueryIsSplitAtTheYearEnd()
        {
            TestProgram.Start();
            var pictures = Ioc.Resolve<ProfilePictureManager>();
            var today = DateTime.Now;
            var filter = " AND Department=\"Sales\" AND Location:'Oslo'";

            var single = new BirthdayManager(pictures, 0, null, "w365Birthday", "Sales", "Oslo");
            // A zero-day window is a single equality on today's month and day, always written in
            // year 2000, and there is no second query.
            Assert.Equal($"w365Birthday=\"2000-{today.Month}-{today.Day}\"" + filter, single.Query1);
            Assert.Null(single.Query2);

            // At most one day short of a year ahead.
            var year = new BirthdayManager(pictures, 400, "8413cd39-2156-4e00-b54d-11efd9abdb89", "undefined", "Sales", "Oslo");
            // The expected end is today plus one day less than the length of the coming year. For
            // example, 15 March 2023 plus 365 days gives 14 March 2024. The year changes, so the
            // query splits into one part up to the year end and one part after it. Only on 1
            // January does the end stay in the same year (31 December), giving one range query.
            // The requested 400 days is therefore expected to be cut down to this span. Since the
            // managed property was given as "undefined", w365Birthday is still expected in the
            // query.
            var end = today.AddDays((today.AddYears(1) - today).Days - 1);
            Assert.Equal(new Guid("8413cd39-2156-4e00-b54d-11efd9abdb89"), year.SourceId);
            if (end.Year > today.Year)
            {
                Assert.Equal($"w365Birthday>=\"2000-{today.Month}-{today.Day}\"" + filter, year.Query1);
                Assert.Equal($"w365Birthday<\"2000-{end.Month}-{end.Day}\"" + filter, year.Query2);
            }
            else
            {
                Assert.Equal($"(w365Birthday>=\"2000-{today.Month}-{today.Day}\" AND w365Birthday<\"2000-{end.Month}-{end.Day}\")" + filter, year.Query1);
            }
        }
    }
}
