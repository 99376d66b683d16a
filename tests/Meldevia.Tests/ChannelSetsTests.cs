/*
 * Exercises the noticeboard channel-set V1 HTTP API end to end, sending each request as a named
 * user through TestProgram and reading the JSON answers. The constructor creates an administrator,
 * a fresh staff group, Nina inside that group and Olav outside it. Each test builds its own
 * channels and sets, then checks what each user may see, subscribe to and read. All requests go
 * through Send, which requires HTTP success. Results and Refused then split the answers on the
 * Success flag, so a refusal comes back as an HTTP success whose Message carries the reason.
 */
using System;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    // Noticeboard channel sets, V1 API (006): noticeboard admins make sets and name the principals a channel is mandatory or
    // suggested for; users see the channels of a set they may read and see, subscribe to them and read their items.
    public class ChannelSetsTests
    {
        private const string Api = "api/meldevia/noticeboard/1/channelsets";
        private const string Admin = "nbadmin@contoso.com";
        private readonly string _nina = NoticeboardData.Login("nina"), _olav = NoticeboardData.Login("olav");
        /// <summary>
        /// A new Guid per test instance gives the staff group a name no other test has used, so
        /// posting it as a LoginName in the mandatory test resolves to this group only.
        /// </summary>
        private readonly string _staffName = "Staff " + Guid.NewGuid().ToString("N");
        private readonly int _ninaId, _olavId, _staff;

        /// <summary>
        /// xUnit builds a new instance for each Fact, so every test starts with its own staff group
        /// and freshly fetched ids.
        /// </summary>
        public ChannelSetsTests()
        {
            TestProgram.Start();
            NoticeboardData.User(Admin);
            _staff = NoticeboardData.Group(_staffName);
            // Nina is created with the staff group id and Olav without one, so rules given to the
            // group (mandatory, suggested on a limited channel) reach Nina but not Olav.
            _ninaId = NoticeboardData.User(_nina, _staff);
            _olavId = NoticeboardData.User(_olav);
        }

        [Fact]
        public void ChannelSetIsCreatedByAdminsAndRead()
        {
            int news = NoticeboardData.Channel("News"), sales = NoticeboardData.Channel("Sales");
            var created = Results(HttpMethod.Post, "", Admin, "{\"Name\":\"Intranet\",\"ChannelIds\":[" + news + "," + sales + "]}");
            var id = (int)created["Id"];

            // The set's channels come back in the order of ChannelIds in the request, News then
            // Sales.
            Assert.Equal(new[] { news, sales }, Results(HttpMethod.Get, "/" + id, _nina)["Channels"].Select(c => (int)c["Id"]));
            Assert.Contains(Results(HttpMethod.Get, "", _nina), s => (int)s["Id"] == id && (string)s["Name"] == "Intranet");
            Assert.Contains("There is no channel set", Refused(HttpMethod.Get, "/99999", _nina));
            Assert.Contains("Only noticeboard administrators", Refused(HttpMethod.Post, "", _nina, "{\"Name\":\"Mine\"}"));
        }

        [Fact]
        public void ChannelsOfASetAreTheOnesTheUserReadsAndSees()
        {
            int open = NoticeboardData.Channel("Open"), closed = NoticeboardData.Channel("Closed", breakInherit: true), limited = NoticeboardData.Channel("Limited");
            var set = Set(open, closed, limited);
            NoticeboardData.Limited(set, limited);

            // Nina gets only the open channel: the one created with breakInherit and the one
            // marked limited in this set are both left out for her. The admin's call below gets
            // all three in creation order.
            Assert.Equal(new[] { open }, Results(HttpMethod.Get, "/" + set + "/channels", _nina).Select(c => (int)c["Id"]));
            Assert.Equal("Open", (string)Results(HttpMethod.Get, "/" + set + "/channels/" + open, _nina)["Name"]);
            Assert.Contains("is not one the user sees", Refused(HttpMethod.Get, "/" + set + "/channels/" + closed, _nina));
            Assert.Equal(new[] { open, closed, limited }, Results(HttpMethod.Get, "/" + set + "/channels", Admin).Select(c => (int)c["Id"]));
        }

        [Fact]
        public void ItemsOfASetAreThoseOfTheSubscribedChannels()
        {
            int first = NoticeboardData.Channel("First"), second = NoticeboardData.Channel("Second");
            var set = Set(first, second);
            int a = NoticeboardData.Item("A", first, _olavId), b = NoticeboardData.Item("B", second, _olavId, start: -2), old = NoticeboardData.Item("Old", second, _olavId, start: -9, end: -1);
            // Before any subscription the set's item list is empty, even though the items already
            // exist in its channels.
            Assert.Empty(Results(HttpMethod.Get, "/" + set + "/items", _nina)["Items"]);

            Assert.True((bool)Results(HttpMethod.Put, "/" + set + "/channels/" + second + "/actions/setsubscribed", _nina, "true")["IsSelected"]);
            // Send is used here instead of Results because TotalCount sits beside Results in the
            // answer, not inside it.
            var items = Send(HttpMethod.Get, "/" + set + "/items/current,archived", _nina);
            // With Second subscribed, B (start -2) and Old (start -9, end -1) are returned in that
            // order and A in First is not. TotalCount 2 matches the two ids.
            Assert.Equal(new[] { b, old }, items["Results"]["Items"].Select(i => (int)i["Id"]));
            Assert.Equal(2, (int)items["TotalCount"]);
            // Asking a channel directly still returns its items even though Nina has not
            // subscribed to First.
            Assert.Equal(new[] { a }, Results(HttpMethod.Get, "/" + set + "/channels/" + first + "/items/current", _nina)["Items"].Select(i => (int)i["Id"]));

            Assert.False((bool)Results(HttpMethod.Put, "/" + set + "/channels/" + second + "/actions/setsubscribed", _nina, "false")["IsSelected"]);
            Assert.Empty(Results(HttpMethod.Get, "/" + set + "/items?$take=5", _nina)["Items"]);
        }

        [Fact]
        public void MandatoryPrincipalsAreAlwaysSubscribed()
        {
            int channel = NoticeboardData.Channel("Mandatory");
            var set = Set(channel);
            var path = "/" + set + "/channels/" + channel;
            // The principal is named by LoginName set to the group's name, and the answer reports
            // it under the group's id.
            var principals = Results(HttpMethod.Post, path + "/mandatoryprincipals", Admin, "{\"LoginName\":\"" + _staffName + "\"}");
            Assert.Equal(_staff, (int)principals["MandatoryPrincipals"].Single()["PrincipalID"]);

            Assert.True((bool)Results(HttpMethod.Get, path, _nina)["IsMandatory"]);
            Assert.Contains("is mandatory", Refused(HttpMethod.Put, path + "/actions/setsubscribed", _nina, "false"));
            // Olav is outside the staff group, so the mandatory rule does not select the channel
            // for him.
            Assert.False((bool)Results(HttpMethod.Get, path, _olav)["IsSelected"]);
            Assert.Contains("Only noticeboard administrators", Refused(HttpMethod.Delete, path + "/mandatoryprincipals/" + _staff, _nina));

            Assert.Empty(Results(HttpMethod.Delete, path + "/mandatoryprincipals/" + _staff, Admin)["MandatoryPrincipals"]);
            // With the group removed from the mandatory principals, Nina is no longer subscribed.
            Assert.False((bool)Results(HttpMethod.Get, path, _nina)["IsSelected"]);
            Assert.Contains("There is no principal", Refused(HttpMethod.Post, path + "/mandatoryprincipals", Admin, "{\"Id\":99999}"));
        }

        [Fact]
        public void SuggestedPrincipalsAreSubscribedUntilTheyUnsubscribe()
        {
            int channel = NoticeboardData.Channel("Suggested");
            var set = Set(channel);
            var path = "/" + set + "/channels/" + channel;
            Assert.Equal(_ninaId, (int)Results(HttpMethod.Post, path + "/suggestedprincipals", Admin, "{\"PrincipalID\":" + _ninaId + "}")["SuggestedPrincipals"].Single()["PrincipalID"]);

            // A suggested principal starts out selected without subscribing. Later PUTs then
            // switch the subscription off and on, with the suggestion still in place.
            Assert.True((bool)Results(HttpMethod.Get, path, _nina)["IsSelected"]);
            Results(HttpMethod.Put, path + "/actions/setsubscribed", _nina, "false");
            Assert.False((bool)Results(HttpMethod.Get, path, _nina)["IsSelected"]);
            Results(HttpMethod.Put, path + "/actions/setsubscribed", _nina, "true");
            Assert.True((bool)Results(HttpMethod.Get, path, _nina)["IsSelected"]);
            Assert.Empty(Results(HttpMethod.Delete, path + "/suggestedprincipals/" + _ninaId, Admin)["SuggestedPrincipals"]);
        }

        [Fact]
        public void LimitedChannelsAreSeenByTheirPrincipalsOnly()
        {
            int channel = NoticeboardData.Channel("Board");
            var set = Set(channel);
            var path = "/" + set + "/channels/" + channel;
            // Limiting a channel must come before the suggestion below, which then decides who
            // sees it, Nina through the staff group.
            Assert.True((bool)Results(HttpMethod.Put, path + "/actions/setlimited", Admin, "true")["IsLimited"]);
            Results(HttpMethod.Post, path + "/suggestedprincipals", Admin, "{\"PrincipalID\":" + _staff + "}");

            Assert.True((bool)Results(HttpMethod.Get, path, _nina)["IsSelected"]);
            Assert.Contains("is not one the user sees", Refused(HttpMethod.Get, path, _olav));
            Assert.Contains("may not select", Refused(HttpMethod.Put, path + "/actions/setsubscribed", _olav, "true"));
            Assert.Contains("Only noticeboard administrators", Refused(HttpMethod.Put, path + "/actions/setlimited", _nina, "false"));
            Results(HttpMethod.Put, path + "/actions/setlimited", Admin, "false");
            // After the limit is lifted Olav sees the channel but is not subscribed, because the
            // suggestion covers the staff group only.
            Assert.False((bool)Results(HttpMethod.Get, path, _olav)["IsSelected"]);
        }

        /// <summary>
        /// Creates a set named "Set" as the admin with the given channel ids, in order, and returns
        /// its id.
        /// </summary>
        private int Set(params int[] channels)
        {
            return (int)Results(HttpMethod.Post, "", Admin, "{\"Name\":\"Set\",\"ChannelIds\":[" + string.Join(",", channels) + "]}")["Id"];
        }

        // The answer of a V1 request that succeeded.
        private static JToken Send(HttpMethod method, string path, string user, string json = null)
        {
            var response = TestProgram.Send(method, Api + path, user, json);
            // The response body is used as the failure message, so a failing status shows the
            // server's answer.
            Assert.True(response.IsSuccessStatusCode, response.Read());
            return JToken.Parse(response.Read());
        }

        private static JToken Results(HttpMethod method, string path, string user, string json = null)
        {
            var answer = Send(method, path, user, json);
            // Fails the test with the server's Message when Success is false, and otherwise
            // returns the Results object.
            Assert.True((bool)answer["Success"], (string)answer["Message"]);
            return answer["Results"];
        }

        // The reason a V1 request was refused.
        private static string Refused(HttpMethod method, string path, string user, string json = null)
        {
            var answer = Send(method, path, user, json);
            // Requires Success to be false, then returns the Message that the tests match against
            // expected reason text.
            Assert.False((bool)answer["Success"]);
            return (string)answer["Message"];
        }
    }
}
