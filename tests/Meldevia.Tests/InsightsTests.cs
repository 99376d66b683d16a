/*
 * Checks Noticeboard insights, channel permissions and the Reach service, all resolved from the
 * program's container. Because xUnit builds a new instance for each test, the constructor seeds
 * fresh data each time: a group, two users (only the first is in the group), a uniquely named
 * channel, and three items with their reads. Two items fall inside the ten-day window starting at
 * _since and one falls before it, so the counts in each test show which rows the window admits.
 * The Reach test starts a CloudStandInServer and compares answers while it runs with answers after
 * it stops.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Briretro.BLL.IoC;
using Briretro.DAL.EF.DAL;
using Meldevia.CloudStandIn;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;
using Noticeboard.BLL.SqlImplementations;
using Noticeboard.BLL.V3.Features.Integrations;
using Xunit;

namespace Meldevia.Tests
{
    // Noticeboard jobs reached from the program's container (006): insights over the items, reads and comments of a channel
    // made here (counted from a start date), the channels a principal may read, and the Reach service (the cloud stand-in on
    // port 18100 with Data/noticeboard-cloud.json).
    public class InsightsTests
    {
        private readonly string _nina = NoticeboardData.Login("nina"), _olav = NoticeboardData.Login("olav");
        private readonly int _ninaId, _olavId, _staff, _channel, _first, _second, _early;
        private readonly string _channelName = "Insights " + Guid.NewGuid().ToString("N");
        /// <summary>
        /// The window opens ten days back. The item started 20 days earlier falls outside it, while
        /// the one started 2 days back falls inside.
        /// </summary>
        private readonly DateTime _since = DateTime.UtcNow.AddDays(-10);
        private readonly InsightsManager _insights;

        public InsightsTests()
        {
            TestProgram.Start();
            _staff = NoticeboardData.Group("Staff " + Guid.NewGuid().ToString("N"));
            _ninaId = NoticeboardData.User(_nina, _staff);
            _olavId = NoticeboardData.User(_olav);
            _channel = NoticeboardData.Channel(_channelName);
            _first = NoticeboardData.Item("First", _channel, _olavId);
            _second = NoticeboardData.Item("Second", _channel, _olavId, start: -2);
            // Early is the only item by the first user, and it lies before _since.
            _early = NoticeboardData.Item("Early", _channel, _ninaId, start: -20);
            NoticeboardData.Read(_first, _ninaId);
            NoticeboardData.Read(_second, _ninaId);
            NoticeboardData.Read(_first, _olavId);
            NoticeboardData.Read(_early, _olavId);
            _insights = Ioc.Resolve<InsightsManager>();
        }

        [Fact]
        public void MostActiveReadersCountTheirReadsOfItemsSinceTheStart()
        {
            var readers = _insights.GetMostActiveReaders(_channel, _since);
            Assert.Equal(2, readers.NumberOfRows);
            // The first user read First and Second, so 2. The second user read First and Early,
            // and Early is outside the window, so 1.
            Assert.Equal(new[] { Name(_nina) + " 2", Name(_olav) + " 1" }, ((List<UserInsights>)readers.Data).Select(u => u.Name + " " + u.Amount));
            // With -1 in place of a channel id, the first user still appears with 2 reads.
            Assert.Contains((List<UserInsights>)_insights.GetMostActiveReaders(-1, _since).Data, u => u.Name == Name(_nina) && u.Amount == 2);
        }

        [Fact]
        public void MostReadNewsAreTheItemsWithMostReaders()
        {
            var news = (List<NewsInsights>)_insights.GetMostReadNews(_channel, _since).Data;
            // First has two readers and Second has one. Early is left out even though it was read.
            Assert.Equal(new[] { "First 2 " + _channelName, "Second 1 " + _channelName }, news.Select(n => n.Title + " " + n.Amount + " " + n.Channel));
            Assert.Equal(_first, news[0].ID);
        }

        [Fact]
        public void MostCommentedNewsCountTheCommentsOnTheItemsNotTheReplies()
        {
            Comment(_second, 1);
            var topComment = Comment(_first, 1);
            Comment(_first, 1);
            Comment(topComment, 2);
            // Target 2 marks a reply to a comment, and this reply points at the same number as
            // Second's id. Counting it as a comment on Second would make Second 2 instead of 1.
            var planted = Comment(_second, 2);   // a reply to the comment with the same number as the item

            var news = (List<NewsInsights>)_insights.GetMostCommentedNews(_channel, _since).Data;
            // First counts its two comments but not the reply under topComment. Second counts one.
            Assert.Equal(new[] { _first + " 2", _second + " 1" }, news.Select(n => n.ID + " " + n.Amount));
            using (var db = new MeldeviaContainer())
            {
                // The reply is removed so that a later comment given this id does not appear to
                // have a reply.
                db.Database.ExecuteSqlCommand("DELETE FROM Comment WHERE CommentID = " + planted);   // a later comment may get that number
            }
        }

        [Fact]
        public void MostActiveChannelsAndAuthorsCountTheItemsSinceTheStart()
        {
            // The channel counts First and Second; Early lies before the window.
            Assert.Contains((List<ChannelsInsights>)_insights.GetMostActiveChannels(_since, false).Data, c => c.Channel == _channelName && c.Amount == 2);
            var authors = _insights.GetMostActiveAuthorss(_since, _channel);
            Assert.Equal(new[] { Name(_olav) + " 2" }, ((List<UserInsights>)authors.Data).Select(u => u.Name + " " + u.Amount));
            // Moving the start back another 20 days admits Early, so across all channels (-1) the
            // first user is counted with 1 item.
            Assert.Contains((List<UserInsights>)_insights.GetMostActiveAuthorss(_since.AddDays(-20), -1).Data, u => u.Name == Name(_nina) && u.Amount == 1);
        }

        [Fact]
        public void AllowedChannelsAreTheChannelsAPrincipalReads()
        {
            // Open inherits its rights. Closed breaks inheritance and grants nothing. Staff breaks
            // inheritance and grants the group a right of 1. Child sits under Staff.
            int open = NoticeboardData.Channel("Open"), closed = NoticeboardData.Channel("Closed", breakInherit: true);
            int staff = NoticeboardData.Channel("Staff", breakInherit: true, rights: new[] { Tuple.Create(_staff, 1) }), child = NoticeboardData.Channel("Child", parent: staff);
            // The async query is blocked on so that the test method can stay synchronous.
            Func<int, List<int>> allowed = principal => Ioc.Resolve<GetAllowedChannels>().Get(new GetAllowedChannels.Query { PrincipalID = principal }).GetAwaiter().GetResult().ChannelIds.ToList();

            var nina = allowed(_ninaId);
            // Channel 1 and Open are readable by both users. Staff, and Child through Staff, are
            // readable only by the group member, and Closed by neither.
            Assert.Equal(new[] { true, true, true, true, false }, new[] { 1, open, staff, child, closed }.Select(nina.Contains));
            var olav = allowed(_olavId);
            Assert.Equal(new[] { true, true, false, false, false }, new[] { 1, open, staff, child, closed }.Select(olav.Contains));
        }

        [Fact]
        public void ReachManagerTestsTheConnectionAndReadsChannelsAndGroups()
        {
            var reach = Ioc.Resolve<IReachManager>();
            using (var cloud = new CloudStandInServer())
            {
                cloud.Start(18100, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "noticeboard-cloud.json"));
                // While the server runs, all three connection checks pass, and the channels and
                // the single group come from its data file.
                Assert.Equal(new[] { true, true, true }, reach.TestConnection().GetAwaiter().GetResult().Select(r => r.Succeded));
                Assert.Equal(new[] { "Company news", "Sales" }, reach.GetChannels().GetAwaiter().GetResult().Select(c => c.Name));
                Assert.Equal(10, reach.GetGroups().GetAwaiter().GetResult().Single().Id);
            }

            // Once the server is disposed, only the third check fails, and GetChannels returns
            // null instead of throwing.
            Assert.Equal(new[] { true, true, false }, reach.TestConnection().GetAwaiter().GetResult().Select(r => r.Succeded));
            Assert.Null(reach.GetChannels().GetAwaiter().GetResult());
        }

        private static string Name(string login)
        {
            // The expected display name is the part of the login before '@', so "user@host" gives
            // "user".
            return login.Split('@')[0];
        }

        // A comment by Olav on an item (target type 1) or a reply to a comment (2); its id.
        private int Comment(int target, int targetType)
        {
            using (var db = new MeldeviaContainer())
            {
                db.Database.ExecuteSqlCommand("INSERT INTO Comment (AuthorID, TargetID, TargetType, Content, Status, DatePosted) VALUES ("
                    + _olavId + ", N'" + target + "', " + targetType + ", N'Comment', 0, GETUTCDATE())");
                // The largest CommentID is taken as the row just inserted, which holds while no
                // other comment is added in between.
                return db.Database.SqlQuery<int>("SELECT MAX(CommentID) FROM Comment").Single();
            }
        }
    }
}
