/*
 * Integration tests drive the noticeboard view web API over HTTP as different signed-in users and
 * check what each user gets back. Tests build their data straight in the database through
 * NoticeboardData: users, a group, channels with rights rows, items, read marks, and mandatory,
 * suggested or limited rows of a view's channel set. Most tests then create a view as the admin
 * through View and call the API through Send, or through Refused when a call must fail. Two tests
 * instead call a feature or a manager resolved from the IoC container, running as a user through
 * AsUser. xUnit builds a new class instance for each fact, so the constructor makes fresh users
 * before every test.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebApiFilters;
using Briretro.DAL.EF.DAL;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.Managers;
using Xunit;

namespace Meldevia.Tests
{
    // Noticeboard views (006): a view shows the channels of its channel set that a user selected (mandatory or suggested for
    // them, or their own choice) and may read. Each test makes its own users, channels and view; users are signed in as in
    // NoticeboardV3Tests. Rights go to a group of the test's users, so that no other test's user reads these channels.
    public class NoticeboardViewsTests
    {
        /// <summary>
        /// Route prefix that Send and Refused put before every relative path; an empty path
        /// addresses the views collection itself.
        /// </summary>
        private const string Api = "api/meldevia/noticeboard/views/";
        /// <summary>
        /// The admin login is fixed, so on later tests User finds the same principal row and only
        /// refreshes its cache entry.
        /// </summary>
        private const string Admin = "nbadmin@contoso.com";
        /// <summary>
        /// Each test instance gets fresh logins with a random suffix, so selections, read marks and
        /// memberships left by earlier runs never belong to these users.
        /// </summary>
        private readonly string _nina = NoticeboardData.Login("nina"), _olav = NoticeboardData.Login("olav");
        /// <summary>
        /// Principal ids from the database: _staff is the group that gets channel rights and
        /// mandatory or suggested rows, and only nina is put in it, so olav is the outsider.
        /// </summary>
        private readonly int _ninaId, _olavId, _staff;

        public NoticeboardViewsTests()
        {
            TestProgram.Start();
            NoticeboardData.User(Admin);
            // The group name carries a new Guid because Group always inserts, so names never meet
            // those of other tests.
            _staff = NoticeboardData.Group("Staff " + Guid.NewGuid().ToString("N"));
            _ninaId = NoticeboardData.User(_nina, _staff);
            _olavId = NoticeboardData.User(_olav);
        }

        [Fact]
        public void ViewIsCreatedReadAndUpdatedByNoticeboardAdmins()
        {
            int news = NoticeboardData.Channel("News"), sales = NoticeboardData.Channel("Sales");
            // Settings are sent as a nested object and come back as one, as the read below checks
            // through Settings.layout.
            var created = Send(HttpMethod.Post, "", Admin, "{\"Name\":\"Front page\",\"ChannelIds\":[" + news + "," + sales + "],\"Settings\":{\"layout\":\"grid\"}}");
            var id = (string)created["ViewId"];

            var read = Send(HttpMethod.Get, id, _nina);
            // DeviceIdentifier is not sent on create, yet it reads back as "webpart", the value
            // the API fills in.
            Assert.Equal(new object[] { "Front page", "webpart", "grid", news, sales }, new object[] { (string)read["Name"], (string)read["DeviceIdentifier"], (string)read["Settings"]["layout"], (int)read["ChannelIds"][0], (int)read["ChannelIds"][1] });
            Assert.Equal((int)created["ChannelSetId"], (int)read["ChannelSetId"]);

            // The update sends "App" and gets "app" back, so the identifier is stored lower-cased;
            // ChannelIds replaces the whole list, leaving only sales.
            var updated = Send(HttpMethod.Put, "", Admin, "{\"ViewId\":\"" + id + "\",\"Name\":\"Sales page\",\"DeviceIdentifier\":\"App\",\"ChannelIds\":[" + sales + "]}");
            Assert.Equal(new object[] { "Sales page", "app", sales }, new object[] { (string)updated["Name"], (string)updated["DeviceIdentifier"], (int)updated["ChannelIds"].Single() });
            Assert.Equal("Sales page", (string)Send(HttpMethod.Get, id, _nina)["Name"]);
            // An unknown view id still succeeds, with the literal JSON null as its body; an empty
            // body would make Send return null and .Type throw.
            Assert.Equal(JTokenType.Null, Send(HttpMethod.Get, Guid.NewGuid().ToString(), _nina).Type);
        }

        [Fact]
        public void OnlyNoticeboardAdminsCreateOrChangeViews()
        {
            // A refused call answers with an error body that names the exception type, which is
            // what Contains matches.
            Assert.Contains("UnauthorizedAccessException", Refused(HttpMethod.Post, "", _nina, "{\"Name\":\"Mine\"}"));
            var view = View();
            Assert.Contains("UnauthorizedAccessException", Refused(HttpMethod.Put, "", _nina, "{\"ViewId\":\"" + view.Id + "\",\"Name\":\"Mine\"}"));
            // Even the admin is refused when ChannelSetId names no existing set; 99999 is an id
            // that no test creates.
            Assert.Contains("There is no channel set", Refused(HttpMethod.Post, "", Admin, "{\"Name\":\"Lost\",\"ChannelSetId\":99999}"));
        }

        [Fact]
        public void ViewInOneCallHasTheChannelsTheUserSelectedAndReads()
        {
            // closed breaks inheritance and has no rights rows, so nobody reads it; staff breaks
            // inheritance but gives read (level 1) to the group, so only nina reads it.
            int open = NoticeboardData.Channel("Open"), closed = NoticeboardData.Channel("Closed", breakInherit: true), staff = NoticeboardData.Channel("Staff only", breakInherit: true, rights: new[] { Tuple.Create(_staff, 1) });
            var view = View(open, closed, staff);
            // All three channels are mandatory for principal 1, so selection alone would list them
            // all; the expected results differ only by read rights.
            NoticeboardData.Mandatory(view.SetId, open, 1);
            NoticeboardData.Mandatory(view.SetId, closed, 1);
            NoticeboardData.Mandatory(view.SetId, staff, 1);

            // The "ny/" route returns the view together with the selection in one call: nina gets
            // open and staff, olav only open, and closed is dropped for both.
            Assert.Equal(new[] { open, staff }, Send(HttpMethod.Get, "ny/" + view.Id, _nina)["SelectedChannelIds"].Select(c => (int)c));
            Assert.Equal(new[] { open }, Send(HttpMethod.Get, "ny/" + view.Id, _olav)["SelectedChannelIds"].Select(c => (int)c));
        }

        [Fact]
        public void AvailableChannelsAreThoseTheUserWritesToAndSees()
        {
            // local has no rights rows of its own but lies under writable, where the group has
            // write rights (level 2), and comes back as writable's child.
            int writable = NoticeboardData.Channel("Writable", rights: new[] { Tuple.Create(_staff, 2) }), local = NoticeboardData.Channel("Local", parent: writable);
            // readable gives the group only read rights; limited has write rights but is marked
            // limited in the view's set below.
            int readable = NoticeboardData.Channel("Readable", rights: new[] { Tuple.Create(_staff, 1) }), limited = NoticeboardData.Channel("Limited", rights: new[] { Tuple.Create(_staff, 2) });
            var view = View(writable, limited);
            NoticeboardData.Limited(view.SetId, limited);

            var available = Send(HttpMethod.Get, view.Id + "/AllAvailableChannelsWithContentTypes", _nina);
            var channels = ((JArray)available["channels"]).Traverse();
            // writable lies under root channel 1 yet returns with a null ParentId, since the root
            // is left out and its children come back at the top of the tree.
            Assert.Contains(channels, c => (int)c["Id"] == writable && c["ParentId"].Type == JTokenType.Null && (int)c["Childs"].Single()["Id"] == local);
            // Read rights alone do not make a channel available, and the limited channel is hidden
            // from nina here.
            Assert.DoesNotContain(channels, c => (int)c["Id"] == readable || (int)c["Id"] == limited || (int)c["Id"] == 1);
            // The content types come back in this fixed order in the same response as the
            // channels.
            Assert.Equal(new[] { "News", "Video", "RSS", "CorporateNews" }, available["contentTypes"].Select(t => (string)t["Name"]));

            // olav is outside the group and so has no write rights on writable.
            Assert.DoesNotContain(((JArray)Send(HttpMethod.Get, view.Id + "/AllAvailableChannelsWithContentTypes", _olav)["channels"]).Traverse(), c => (int)c["Id"] == writable);
            // The admin does see the limited channel that nina does not.
            Assert.Contains(((JArray)Send(HttpMethod.Get, view.Id + "/AllAvailableChannelsWithContentTypes", Admin)["channels"]).Traverse(), c => (int)c["Id"] == limited);
        }

        [Fact]
        public void AllChannelSelectionsAreTheReadableChannelsWithTheSet()
        {
            int inSet = NoticeboardData.Channel("In set"), outside = NoticeboardData.Channel("Outside"), closed = NoticeboardData.Channel("Closed", breakInherit: true);
            var view = View(inSet, closed);
            // Here the mandatory row names the staff group, not principal 1, so that group comes
            // back in MandatoryPrincipals below.
            NoticeboardData.Mandatory(view.SetId, inSet, _staff);

            // The response is a bare array of channel trees, so Traverse flattens it before
            // searching.
            var channels = ((JArray)Send(HttpMethod.Get, view.Id + "/allChannelSelections", _nina)).Traverse();
            var channel = channels.Single(c => (int)c["Id"] == inSet);
            Assert.Equal(new[] { true, true, true }, new[] { (bool)channel["InChannelSet"], (bool)channel["IsMandatory"], (bool)channel["IsSelected"] });
            Assert.Equal(_staff, (int)channel["MandatoryPrincipals"].Single()["PrincipalID"]);
            // Channels outside the set are listed too, flagged with InChannelSet false; closed is
            // in the set but dropped because nina cannot read it.
            Assert.False((bool)channels.Single(c => (int)c["Id"] == outside)["InChannelSet"]);
            Assert.DoesNotContain(channels, c => (int)c["Id"] == closed || (int)c["Id"] == 1);
        }

        [Fact]
        public void MyChannelSelectionIsChangedAndSeenInTheNextCall()
        {
            int first = NoticeboardData.Channel("First"), second = NoticeboardData.Channel("Second"), third = NoticeboardData.Channel("Third");
            var view = View(first, second, third);
            // Reads nina's selection afresh on each call, keeping only the ids flagged IsSelected,
            // so each assert sees the state left by the call before it.
            Func<int[]> selected = () => ((JArray)Send(HttpMethod.Get, view.Id + "/MyChannelSelection", _nina)).Where(c => (bool)c["IsSelected"]).Select(c => (int)c["Id"]).ToArray();
            // With no mandatory or suggested rows, every channel of the set is listed in set order
            // and none is selected.
            Assert.Equal(new[] { first, second, third }, ((JArray)Send(HttpMethod.Get, view.Id + "/MyChannelSelection", _nina)).Select(c => (int)c["Id"]));
            Assert.Empty(selected());

            // Posting a single channelId adds that channel and answers true.
            Assert.True((bool)Send(HttpMethod.Post, view.Id + "/MyChannelSelection?channelId=" + second, _nina));
            Assert.Equal(new[] { second }, selected());
            // Posting an id array in the body replaces the whole selection: second, chosen above,
            // is gone afterwards, and first and third are selected.
            Send(HttpMethod.Post, view.Id + "/MyChannelSelection", _nina, "[" + first + "," + third + "]");
            Assert.Equal(new[] { first, third }, selected());
            // Deleting one channelId removes only that channel and answers true.
            Assert.True((bool)Send(HttpMethod.Delete, view.Id + "/MyChannelSelection?channelId=" + first, _nina));
            Assert.Equal(new[] { third }, selected());
            // Selections belong to the user who made them; olav still has none.
            Assert.Empty(((JArray)Send(HttpMethod.Get, view.Id + "/MyChannelSelection", _olav)).Where(c => (bool)c["IsSelected"]));
        }

        [Fact]
        public void MandatoryChannelsStaySelectedAndSuggestedOnesUntilDeselected()
        {
            int mandatory = NoticeboardData.Channel("Mandatory"), suggested = NoticeboardData.Channel("Suggested");
            var view = View(mandatory, suggested);
            // mandatory applies to the staff group and so to nina only; suggested goes to
            // principal 1 and is selected for both users.
            NoticeboardData.Mandatory(view.SetId, mandatory, _staff);
            NoticeboardData.Suggested(view.SetId, suggested, 1);
            Func<string, int[]> selected = user => ((JArray)Send(HttpMethod.Get, view.Id + "/MyChannelSelection", user)).Where(c => (bool)c["IsSelected"]).Select(c => (int)c["Id"]).ToArray();
            Assert.Equal(new[] { mandatory, suggested }, selected(_nina));
            Assert.Equal(new[] { suggested }, selected(_olav));

            // A mandatory channel cannot be deselected; the refusal text contains "is mandatory".
            Assert.Contains("is mandatory", Refused(HttpMethod.Delete, view.Id + "/MyChannelSelection?channelId=" + mandatory, _nina));
            // Replacing the selection with an empty array drops the suggested channel but keeps
            // the mandatory one.
            Send(HttpMethod.Post, view.Id + "/MyChannelSelection", _nina, "[]");
            Assert.Equal(new[] { mandatory }, selected(_nina));
            // A suggested channel stays selected until deselected, and after that it can be chosen
            // again like any other channel.
            Send(HttpMethod.Delete, view.Id + "/MyChannelSelection?channelId=" + suggested, _olav);
            Assert.Empty(selected(_olav));
            Send(HttpMethod.Post, view.Id + "/MyChannelSelection?channelId=" + suggested, _olav);
            Assert.Equal(new[] { suggested }, selected(_olav));
        }

        [Fact]
        public void LimitedChannelsAreSeenAndSelectedByTheirPrincipalsOnly()
        {
            int limited = NoticeboardData.Channel("Limited"), open = NoticeboardData.Channel("Open");
            var view = View(limited, open);
            // limited is marked limited in the set and then suggested to the staff group, which
            // makes nina one of its principals.
            NoticeboardData.Limited(view.SetId, limited);
            NoticeboardData.Suggested(view.SetId, limited, _staff);

            Assert.Equal(new[] { limited, open }, ((JArray)Send(HttpMethod.Get, view.Id + "/MyChannelSelection", _nina)).Select(c => (int)c["Id"]));
            // olav has no suggestion or mandate for limited and does not even see it in the list.
            Assert.Equal(new[] { open }, ((JArray)Send(HttpMethod.Get, view.Id + "/MyChannelSelection", _olav)).Select(c => (int)c["Id"]));
            // Selecting a limited channel whose principals do not include the user is refused with
            // an UnauthorizedAccessException.
            Assert.Contains("UnauthorizedAccessException", Refused(HttpMethod.Post, view.Id + "/MyChannelSelection?channelId=" + limited, _olav));
            // Root channel 1 is not in the set, so selecting it is refused with "is not in channel
            // set".
            Assert.Contains("is not in channel set", Refused(HttpMethod.Post, view.Id + "/MyChannelSelection?channelId=1", _olav));
        }

        [Fact]
        public void ItemsOfAViewAreThoseOfTheSelectedReadableChannelsByFilters()
        {
            int news = NoticeboardData.Channel("News"), staff = NoticeboardData.Channel("Staff", breakInherit: true, rights: new[] { Tuple.Create(_staff, 1) }), other = NoticeboardData.Channel("Other");
            var view = View(news, staff);
            NoticeboardData.Mandatory(view.SetId, news, 1);
            NoticeboardData.Mandatory(view.SetId, staff, 1);
            // Start and end are days from now: current runs from -1, older from -5 and is written
            // by nina, and future starts in 2 days, so it is not current yet.
            int current = NoticeboardData.Item("Current", news, _olavId), older = NoticeboardData.Item("Older", news, _ninaId, start: -5), future = NoticeboardData.Item("Future", news, _olavId, start: 2);
            // archived ran from -9 to -1 days and is over; staffOnly starts at -2 in the channel
            // that only the group reads.
            int archived = NoticeboardData.Item("Archived", news, _olavId, start: -9, end: -1), staffOnly = NoticeboardData.Item("Staff only", staff, _olavId, start: -2);
            NoticeboardData.Item("Other", other, _olavId);
            // nina has read current, which matters for the unread filter and for IsRead.
            NoticeboardData.Read(current, _ninaId);
            Func<string, string, int[]> ids = (path, user) => Send(HttpMethod.Get, view.Id + path, user)["Items"].Select(i => (int)i["Id"]).ToArray();

            // Items come newest start first: current (-1), staffOnly (-2), older (-5); the item in
            // other is left out because that channel is not in the view.
            Assert.Equal(new[] { current, staffOnly, older }, ids("/items/current", _nina));
            // olav gets the same list without staffOnly, which he may not read.
            Assert.Equal(new[] { current, older }, ids("/items/current", _olav));
            // Without a filter segment the list equals the current one.
            Assert.Equal(new[] { current, staffOnly, older }, ids("/items", _nina));
            // Comma-joined filters give their union, still ordered by start date: future (+2)
            // first, archived (-9) last.
            Assert.Equal(new[] { future, current, staffOnly, older, archived }, ids("/items/future,current,archived", _nina));
            // Adding unread to current drops current, which nina has read.
            Assert.Equal(new[] { staffOnly, older }, ids("/items/current,unread", _nina));
            // mine keeps only the items nina wrote, here older.
            Assert.Equal(new[] { older }, ids("/items/current,mine", _nina));
            var page = Send(HttpMethod.Get, view.Id + "/items/current?$skip=1&$take=1", _nina);
            // TotalCount counts the three current items before paging, while $skip=1&$take=1
            // returns only the second one, staffOnly.
            Assert.Equal(new[] { 3, staffOnly }, new[] { (int)page["TotalCount"], (int)page["Items"].Single()["Id"] });
            // Each item carries the caller's read flag, its author and its channels; the first
            // check is true when IsRead is false.
            Assert.Equal(new object[] { true, _olav, staff }, new object[] { (bool)page["Items"][0]["IsRead"] == false, (string)page["Items"][0]["Author"]["LoginName"], (int)page["Items"][0]["Channels"].Single()["Id"] });
        }

        [Fact]
        public void Items2AreTheNewsOfTheSelectedChannelsOrOneOfThem()
        {
            int first = NoticeboardData.Channel("First"), second = NoticeboardData.Channel("Second"), outside = NoticeboardData.Channel("Outside");
            var view = View(first, second);
            // Both channels are suggested, so they are selected without any call by nina.
            NoticeboardData.Suggested(view.SetId, first, 1);
            NoticeboardData.Suggested(view.SetId, second, 1);
            int a = NoticeboardData.Item("A", first, _olavId, start: -1), b = NoticeboardData.Item("B", second, _olavId, start: -2), c = NoticeboardData.Item("C", outside, _olavId);

            var news = Send(HttpMethod.Get, view.Id + "/items2?$take=1", _nina);
            // $take=1 returns one item, but TotalCount counts both news of the selected channels;
            // a starts at -1 and b at -2, so a comes first.
            Assert.Equal(new[] { 2, a }, new[] { (int)news["TotalCount"], (int)news["Items"].Single()["Id"] });
            // PageableIds lists every matching id in order, not only the page, so a client can
            // page on.
            Assert.Equal(new[] { a, b }, news["PageableIds"].Select(i => (int)i));
            // $channelId narrows the news to that one channel of the selection.
            Assert.Equal(new[] { b }, Send(HttpMethod.Get, view.Id + "/items2/current?$channelId=" + second, _nina)["Items"].Select(i => (int)i["Id"]));
            // A channelId outside the set narrows nothing: the news of both selected channels come
            // back.
            Assert.Equal(new[] { a, b }, Send(HttpMethod.Get, view.Id + "/items2/current?$channelId=" + outside, _nina)["Items"].Select(i => (int)i["Id"]));
        }

        [Fact]
        public void UnreadItemsAreTheCurrentOnesTheUserHasNotRead()
        {
            int channel = NoticeboardData.Channel("Unread");
            var view = View(channel);
            NoticeboardData.Mandatory(view.SetId, channel, 1);
            // first and second are current; Later starts in 3 days and so is not counted as
            // unread.
            int first = NoticeboardData.Item("First", channel, _olavId), second = NoticeboardData.Item("Second", channel, _olavId, start: -2);
            NoticeboardData.Item("Later", channel, _olavId, start: 3);

            // The unread call returns the ids, newest start first, together with a Count.
            Assert.Equal(new[] { first, second }, Send(HttpMethod.Get, view.Id + "/items/unread", _nina)["ItemIds"].Select(i => (int)i));
            NoticeboardData.Read(first, _ninaId);
            var unread = Send(HttpMethod.Get, view.Id + "/items/unread", _nina);
            // After nina reads first, Count drops to 1 and only second remains.
            Assert.Equal(new[] { 1, second }, new[] { (int)unread["Count"], (int)unread["ItemIds"].Single() });
        }

        [Fact]
        public void OneItemOfAViewAndTheFeedsOfAViewAndItsSetHoldTheItemsOfTheSelectedChannels()
        {
            // unselected is put in the view but gets no mandatory or suggested row, so nobody has
            // it selected.
            int channel = NoticeboardData.Channel("Single"), outside = NoticeboardData.Channel("Outside"), unselected = NoticeboardData.Channel("Unselected");
            var view = View(channel, unselected);
            NoticeboardData.Mandatory(view.SetId, channel, 1);
            int item = NoticeboardData.Item("Single", channel, _olavId), other = NoticeboardData.Item("Outside", outside, _olavId);
            NoticeboardData.Item("Unselected", unselected, _olavId);

            // A single item is fetched through the view; the answer wraps it together with an
            // allowed flag.
            var found = Send(HttpMethod.Get, view.Id + "/items/" + item, _nina);
            Assert.Equal(new object[] { true, "Single", channel }, new object[] { (bool)found["allowed"], (string)found["item"]["Heading"], (int)found["item"]["Channels"].Single()["Id"] });
            // An item in a channel outside the view answers with notfound, the same as an id that
            // does not exist.
            Assert.True((bool)Send(HttpMethod.Get, view.Id + "/items/" + other, _nina)["notfound"]);
            Assert.True((bool)Send(HttpMethod.Get, view.Id + "/items/999999", _nina)["notfound"]);

            // The feature is called directly, not over HTTP, so the user comes from the call
            // context that AsUser sets.
            var items = Ioc.Resolve<Noticeboard.BLL.V3.Features.GetItems>();
            NoticeboardData.AsUser(_nina, () =>
            {
                // Listing by view and by the view's channel set gives only the same item; the item
                // of the unselected channel is left out of both.
                Assert.Equal(new[] { item }, items.GetItemsByViewAsync(Guid.Parse(view.Id), new Noticeboard.BLL.V3.Features.GetItems.ListOptions()).GetAwaiter().GetResult().Select(i => i.Id));
                Assert.Equal(new[] { item }, items.GetItemsByChannelSetAsync(view.SetId, new Noticeboard.BLL.V3.Features.GetItems.ListOptions()).GetAwaiter().GetResult().Select(i => i.Id));
            });
        }

        [Fact]
        public void ChannelTreeIsFlatWithTheItemChannelsInTheCallOfFolder002()
        {
            int folder = NoticeboardData.Channel("Folder"), inside = NoticeboardData.Channel("Inside", parent: folder);
            using (var db = new MeldeviaContainer())
            {
                // The flag is set straight in the database, since Channel always creates channels
                // that can hold items.
                db.NB_Channel.Find(folder).CanContainItems = false;
                db.SaveChanges();
            }

            var channels = Ioc.Resolve<ChannelManager>().GetChannels(null, null, true, false, false, false, false, false, false, true, true);
            // inside comes back as an entry of its own with its ParentId kept and no children, so
            // the list is flat.
            Assert.Contains(channels, c => c.Id == inside && c.ParentId == folder && c.Childs.Count == 0);
            // The folder, which cannot hold items, and the root are both left out.
            Assert.DoesNotContain(channels, c => c.Id == folder || c.Id == 1);
        }

        // A view over a new channel set of the channels.
        private (string Id, int SetId) View(params int[] channels)
        {
            // string.Join of no ids gives "[]", so View() with no channels makes a view over an
            // empty set.
            var view = Send(HttpMethod.Post, "", Admin, "{\"Name\":\"View\",\"ChannelIds\":[" + string.Join(",", channels) + "]}");
            // Tests need both ids: the view id to build paths, the set id to add rows to the
            // view's channel set.
            return ((string)view["ViewId"], (int)view["ChannelSetId"]);
        }

        private static JToken Send(HttpMethod method, string path, string user, string json = null)
        {
            var response = TestProgram.Send(method, Api + path, user, json);
            // The response body is the assertion message, so a failed call shows the server's
            // error text.
            Assert.True(response.IsSuccessStatusCode, response.Read());
            // An empty body gives null; any other body is parsed as JSON, which may itself be the
            // JSON null.
            return string.IsNullOrEmpty(response.Read()) ? null : JToken.Parse(response.Read());
        }

        private static string Refused(HttpMethod method, string path, string user, string json = null)
        {
            var response = TestProgram.Send(method, Api + path, user, json);
            // Only a non-success status is required here; callers check the returned text.
            Assert.False(response.IsSuccessStatusCode);
            // The error body is returned so tests can look for an exception name or a message.
            return response.Read();
        }
    }

    // Noticeboard test data made directly in the database, and signed-in users.
    internal static class NoticeboardData
    {
        public static string Login(string name)
        {
            // Example: "nina" becomes nina, a dot, the first 8 hex digits of a new Guid, then the
            // mail domain.
            return name + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + "@contoso.com";
        }

        // A user known to the principal manager as signed in, a member of the groups.
        public static int User(string login, params int[] groups)
        {
            using (var db = new MeldeviaContainer())
            {
                // An existing login is reused, as happens for the fixed admin login; otherwise a
                // new user row is added with the part before @ as its display name.
                var user = db.Principal.FirstOrDefault(p => p.LoginName == login)
                    ?? db.Principal.Add(new Principal { LoginName = login, DisplayName = login.Split('@')[0], Type = PrincipalType.User, LanguageTag = "en-us" });
                // Saving here gives a new user its PrincipalID before memberships are added.
                db.SaveChanges();
                foreach (var group in groups)
                {
                    // Find returns null for an unknown group id, and then Members throws.
                    db.Principal.Find(group).Members.Add(user);
                }

                db.SaveChanges();
                var cache = Ioc.Resolve<ICacheManager>();
                // Cached group lists and principal entries are dropped so the server does not keep
                // data from before the membership change.
                cache.Remove("Principal.Groups." + user.PrincipalID);
                cache.Remove("Principal." + login);
                // The entry is filled again at once with a PrincipalDto of the saved user, which
                // is how the user becomes known as signed in.
                cache.ExecuteCached(() => new PrincipalDto(user), CacheDuration.Long, CacheDuration.Medium, "Principal." + login);
                return user.PrincipalID;
            }
        }

        public static int Group(string name)
        {
            using (var db = new MeldeviaContainer())
            {
                // Always inserts a new row; a repeated name is not looked up.
                var group = db.Principal.Add(new Principal { DisplayName = name, LoginName = name, Type = PrincipalType.Group });
                db.SaveChanges();
                return group.PrincipalID;
            }
        }

        // A channel under the root (or a parent) with rights rows (principal, 1 read / 2 write).
        public static int Channel(string name, int parent = 1, bool breakInherit = false, Tuple<int, int>[] rights = null)
        {
            using (var db = new MeldeviaContainer())
            {
                // The channel is saved first so that its generated ChannelID exists for the rights
                // rows.
                var channel = db.NB_Channel.Add(new NB_Channel { Name = name, ParentChannelID = parent, CanContainItems = true, BreakRightsInherit = breakInherit });
                db.SaveChanges();
                // Null rights adds no rows.
                db.NB_ChannelRights.AddRange((rights ?? new Tuple<int, int>[0]).Select(r => new NB_ChannelRights { ChannelID = channel.ChannelID, PrincipalID = r.Item1, RightsLevel = r.Item2 }));
                db.SaveChanges();
                return channel.ChannelID;
            }
        }

        // A news item in a channel, running from start to end days from now.
        public static int Item(string heading, int channel, int author, int start = -1, int end = 30)
        {
            using (var db = new MeldeviaContainer())
            {
                // One captured now keeps Startdate, Enddate, Created and Modified consistent; with
                // the defaults the item runs from a day ago to 30 days ahead and so counts as
                // current.
                var now = DateTime.UtcNow;
                var item = db.NB_Item.Add(new NB_Item { Heading = heading, Content = heading, Startdate = now.AddDays(start), Enddate = now.AddDays(end), Created = now, Modified = now, AuthorID = author, ContentTypeID = 1 });
                db.SaveChanges();
                // The item is linked to its single channel only after the save, once ItemID is
                // assigned.
                db.NB_Channel_Item.Add(new NB_Channel_Item { NB_Channel_ChannelID = channel, NB_Item_ItemID = item.ItemID });
                db.SaveChanges();
                return item.ItemID;
            }
        }

        public static void Read(int item, int principal)
        {
            // Marks the item as read by the principal, one row per call.
            Change(db => db.NB_Read.Add(new NB_Read { ItemID = item, PrincipalID = principal }));
        }

        public static void Mandatory(int set, int channel, int principal)
        {
            // One row makes the channel mandatory in that set for the principal.
            Change(db => db.NB_Mandatory.Add(new NB_Mandatory { ChannelSetID = set, ChannelID = channel, PrincipalID = principal }));
        }

        public static void Suggested(int set, int channel, int principal)
        {
            // One row suggests the channel in that set to the principal.
            Change(db => db.NB_Suggested.Add(new NB_Suggested { ChannelSetID = set, ChannelID = channel, PrincipalID = principal }));
        }

        public static void Limited(int set, int channel)
        {
            // Find takes the composite key in the order set, then channel; if the channel is not
            // in the set it returns null and the assignment throws.
            Change(db => db.NB_ChannelSet_Channel.Find(set, channel).IsLimited = true);
        }

        public static void AsUser(string login, Action action)
        {
            // The login is stored in the logical call context under the header name the request
            // handler reads, so code called outside HTTP runs as that user; the value flows into
            // the async calls the action blocks on.
            CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, login);
            try
            {
                action();
            }
            finally
            {
                // Cleared in finally so that a failing assertion in the action does not leave
                // later code on this thread running as the user.
                CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, null);
            }
        }

        // The nodes of channel trees with their descendants.
        public static JToken[] Traverse(this JArray channels)
        {
            // Depth-first, each node before its descendants: [A with child B, C] gives A, B, C;
            // every node needs a Childs array.
            return channels.SelectMany(c => new[] { c }.Concat(((JArray)c["Childs"]).Traverse())).ToArray();
        }

        private static void Change(Action<MeldeviaContainer> change)
        {
            // A fresh context per change, so each helper call is saved on its own.
            using (var db = new MeldeviaContainer())
            {
                change(db);
                db.SaveChanges();
            }
        }
    }
}
