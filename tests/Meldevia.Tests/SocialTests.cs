using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Xml.Linq;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.Objects.Social;
using Briretro.BLL.WebApiFilters;
using Briretro.DAL.EF.DAL;
using Meldevia.CloudStandIn;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Meldevia.Tests
{
    // SocialManager from the program's container, acting as a user the way a request does; Graph on the cloud stand-in
    // (port 18050, Data/directory.json), embed.ly and its pages on a second one (port 18070, Data/social.json).
    public class SocialTests : IDisposable
    {
        /// <summary>
        /// The four logins the tests act as or mention. The fourth gets no id field; one test
        /// expects it to be allowed to delete every comment.
        /// </summary>
        private const string Ingrid = "ingrid.berg@contoso.com", Oskar = "oskar.lund@contoso.com", Maja = "maja.holm@contoso.com", Nils = "nils.dahl@contoso.com";
        private readonly CloudStandInServer _graph = new CloudStandInServer(), _embedly = new CloudStandInServer();
        /// <summary>
        /// Database ids of the first three users, compared against author, sender, receiver and
        /// liker ids.
        /// </summary>
        private readonly int _ingrid, _oskar, _maja;

        public SocialTests()
        {
            TestProgram.Start();
            _ingrid = User(Ingrid, "Ingrid Berg");
            _oskar = User(Oskar, "Oskar Lund");
            _maja = User(Maja, "Maja Holm");
            User(Nils, "Nils Dahl");
            // Cached principals or admin flags left by earlier tests could hide the display names
            // just written.
            Ioc.Resolve<ICacheManager>().RemoveAll("Principal");
            Ioc.Resolve<ICacheManager>().RemoveAll("IsUserNoticeboardAdmin");
            Start(_graph, 18050, "directory.json");
            Start(_embedly, 18070, "social.json");
            // Every test begins acting as the first user.
            As(Ingrid);
        }

        public void Dispose()
        {
            // Clears the acting user before the servers stop.
            As(null);
            _graph.Stop();
            _embedly.Stop();
        }

        /// <summary>
        /// Resolved from the container on every use rather than held.
        /// </summary>
        private static SocialManager Social => Ioc.Resolve<SocialManager>();

        [Fact]
        public void SaveCommentStoresANewCommentAndThenItsEdit()
        {
            var item = NewItem();

            var saved = Social.SaveComment(new CommentDto { TargetID = item, TargetType = PostType.NBItem, Content = "First!", DatePosted = DateTime.Now });

            Assert.True(saved.CommentID > 0);
            Assert.Equal(CommentStatus.New, saved.Status);
            Assert.Equal(_ingrid, saved.Author.PrincipalID);
            Assert.True(saved.CanEdit && saved.CanDelete);
            Assert.Equal("First!", Row(saved.CommentID).Content);
            // The notification is not sent inline, so it is polled until it appears or the wait
            // runs out.
            Assert.True(Eventually(() => PushNotifier.Sent.Any(n => n.Kind == "ItemCommented" && n.TargetId == int.Parse(item) && n.From == Ingrid)));

            saved.Content = "First, edited";
            saved.DateModified = DateTime.Now;
            // A dto that already has a CommentID updates that row: the status becomes Edited, the
            // content is replaced and DateModified is stored.
            var edited = Social.SaveComment(saved);

            Assert.Equal(saved.CommentID, edited.CommentID);
            Assert.Equal(CommentStatus.Edited, Row(saved.CommentID).Status);
            Assert.Equal("First, edited", Row(saved.CommentID).Content);
            Assert.NotNull(Row(saved.CommentID).DateModified);
        }

        [Fact]
        public void SaveCommentRefusesTargetIdsOfTheWrongForm()
        {
            // For NBItem the target must be a number. For CorporateNews it must be a number
            // followed by a braced GUID; a bare "12" is refused with null.
            Assert.Null(Social.SaveComment(new CommentDto { TargetID = "not-a-number", TargetType = PostType.NBItem, Content = "x", DatePosted = DateTime.Now }));
            Assert.Null(Social.SaveComment(new CommentDto { TargetID = "12", TargetType = PostType.CorporateNews, Content = "x", DatePosted = DateTime.Now }));
            Assert.NotNull(Social.SaveComment(new CommentDto { TargetID = "12{" + Guid.NewGuid() + "}", TargetType = PostType.CorporateNews, Content = "x", DatePosted = DateTime.Now }));
        }

        [Fact]
        public void SaveCommentPreviewsTheFirstLinkOnlyWhenAKeyIsConfigured()
        {
            var page = "http://127.0.0.1:18070/pages/launch.html";
            // The content holds two links, and only the first, the one with a scheme, is expected
            // in the preview.
            var content = "Read " + page + "\nand www.contoso.com/other";

            // Before a key is set in the configuration, asking for a preview still gives no
            // metadata.
            var withoutKey = Social.SaveComment(new CommentDto { TargetID = NewItem(), TargetType = PostType.NBItem, Content = content, Preview = true, DatePosted = DateTime.Now });
            Assert.Null(withoutKey.PreviewMetadata);

            WithLinkPreviewKey("social-preview-key", () =>
            {
                var previewed = Social.SaveComment(new CommentDto { TargetID = NewItem(), TargetType = PostType.NBItem, Content = content, Preview = true, DatePosted = DateTime.Now });
                var metadata = JObject.Parse(previewed.PreviewMetadata);
                Assert.Equal("Meldevia 5 is here", (string)metadata["title"]);
                Assert.Equal("What is new in the intranet", (string)metadata["description"]);
                Assert.Equal(page, (string)metadata["url"]);
                Assert.Equal((int)LinkType.Link, (int)metadata["type"]);

                // Even with a key, no preview is made when Preview is false or when a picture is
                // attached.
                var notAsked = Social.SaveComment(new CommentDto { TargetID = NewItem(), TargetType = PostType.NBItem, Content = content, Preview = false, DatePosted = DateTime.Now });
                Assert.Null(notAsked.PreviewMetadata);
                var withPicture = Social.SaveComment(new CommentDto { TargetID = NewItem(), TargetType = PostType.NBItem, Content = content, Preview = true, Picture = "cat.png", DatePosted = DateTime.Now });
                Assert.Null(withPicture.PreviewMetadata);
            });
        }

        [Fact]
        public void CommentEventsArePostedToTheWebHooks()
        {
            // Events for other comments may also reach this listener, so they are filtered by this
            // comment's CommentID.
            using (var hook = new WebHookReceiver("http://127.0.0.1:18071/hooks/"))
            {
                var saved = Social.SaveComment(new CommentDto { TargetID = NewItem(), TargetType = PostType.NBItem, Content = "hooked", DatePosted = DateTime.Now });
                saved.Content = "hooked again";
                Social.SaveComment(saved);
                Social.DeleteComment(saved.CommentID);

                // Add, update and delete each post one event. Their arrival order is not fixed, so
                // the names are compared sorted.
                Assert.True(Eventually(() => hook.Received.Count(e => (int)e.Value["CommentID"] == saved.CommentID) == 3));
                var events = hook.Received.Where(e => (int)e.Value["CommentID"] == saved.CommentID).ToList();
                Assert.Equal(new[] { "CommentAddedEvent", "CommentDeletedEvent", "CommentUpdatedEvent" }, events.Select(e => e.Key).OrderBy(k => k));
                Assert.All(events, e => Assert.Equal(_ingrid, (int)e.Value["AuthorID"]));
                Assert.All(events, e => Assert.Equal(saved.TargetID, (string)e.Value["TargetID"]));
            }
        }

        [Fact]
        public void GetLimitedCommentListGivesTheLastCommentsInFullAndTheEarlierOnesAsIds()
        {
            var item = NewItem();
            // Five comments; the fourth is by another user, which shows in CanDelete and the
            // author name.
            var ids = Enumerable.Range(1, 5).Select(i => Comment(item, PostType.NBItem, "c" + i, i == 4 ? _oskar : _ingrid)).ToList();

            // The last argument, 3, is how many of the newest comments come back in full.
            var list = Social.GetLimitedCommentList(item, PostType.NBItem, false, 3).ToList();

            // All five ids are returned, oldest first, even though only three have content.
            Assert.Equal(ids, list.Select(c => c.CommentID));
            Assert.All(list.Take(2), c => Assert.Null(c.Content));
            Assert.Equal(new[] { "c3", "c4", "c5" }, list.Skip(2).Select(c => c.Content));
            // Only the acting user's own comments can be deleted: the third and fifth yes, the
            // fourth no.
            Assert.Equal(new[] { true, false, true }, list.Skip(2).Select(c => c.CanDelete));
            Assert.Equal("Oskar Lund", list[3].Author.DisplayName);
        }

        [Fact]
        public void GetSocialOverviewGivesCommentsAndLikesOfAPost()
        {
            var item = NewItem();
            var comment = Comment(item, PostType.NBItem, "nice", _oskar);
            AddLike(item, PostType.NBItem, _maja);

            // The overview is serialised to JSON so its lists can be read by property name.
            var overview = JObject.FromObject(Social.GetSocialOverview(item, PostType.NBItem, true, null));

            Assert.Equal(new[] { comment }, overview["CommentList"].Select(c => (int)c["CommentID"]));
            Assert.True((bool)overview["CommentList"][0]["CanDelete"]);
            Assert.Equal(new[] { Maja }, overview["LikeList"].Select(l => (string)l["Principal"]["LoginName"]));
        }

        [Fact]
        public void GetFullCommentsGivesTheAskedCommentsWithTheirLikes()
        {
            var item = NewItem();
            var first = Comment(item, PostType.NBItem, "one", _oskar);
            var second = Comment(item, PostType.NBItem, "two", _ingrid);
            Comment(item, PostType.NBItem, "three", _ingrid);
            // A like on a comment targets the comment id as text, with PostType.Comment.
            AddLike(first.ToString(), PostType.Comment, _maja);

            // The ids are asked in reverse, but the comments come back in posting order.
            var comments = Social.GetFullComments(new[] { second, first }, null).ToList();

            Assert.Equal(new[] { "one", "two" }, comments.Select(c => c.Content));
            Assert.Equal(new[] { Maja }, comments[0].Likes.Select(l => l.Principal.LoginName));
            // Only the acting user's own comment, "two", is editable and deletable here.
            Assert.Equal(new[] { false, true }, comments.Select(c => c.CanEdit));
            Assert.Equal(new[] { false, true }, comments.Select(c => c.CanDelete));
        }

        [Fact]
        public void GetCommentsTreeGivesCommentsWithTheirReplies()
        {
            var item = NewItem();
            var top = Comment(item, PostType.NBItem, "top", _oskar);
            // A reply is a comment whose target is the parent comment's id, with PostType.Comment.
            var reply = Comment(top.ToString(), PostType.Comment, "reply", _ingrid);
            AddLike(reply.ToString(), PostType.Comment, _ingrid);
            // A stored NB_Read row for this user is what makes the tree report IsRead.
            AddRead(int.Parse(item), _ingrid);

            var tree = Social.GetCommentsTree(item);

            Assert.Equal(item, tree.TargetId);
            Assert.Equal(PostType.NBItem, tree.TargetType);
            // TargetTotalComments counts only top-level comments: 1, although the reply exists.
            Assert.Equal(1, tree.TargetTotalComments);
            Assert.True(tree.IsRead);
            var comment = tree.Comments.Single();
            Assert.Equal(top, comment.CommentID);
            Assert.Equal("Oskar Lund", comment.Author.DisplayName);
            Assert.Equal(1, comment.ChildCommentsCount);
            Assert.Equal(new[] { reply }, comment.Comments.Select(c => c.CommentID));
            Assert.Equal(1, comment.Comments[0].Level);
            // IsLiked reflects the acting user: their like on the reply counts there, and the top
            // comment has none.
            Assert.True(comment.Comments[0].IsLiked);
            Assert.False(comment.IsLiked);
        }

        [Fact]
        public void DeleteCommentMarksItDeletedAndRefreshesTheTree()
        {
            var item = NewItem();
            // PreviewMetadata is set so the test can show that deleting clears it.
            var saved = Social.SaveComment(new CommentDto { TargetID = item, TargetType = PostType.NBItem, Content = "oops", PreviewMetadata = "{}", DatePosted = DateTime.Now });
            Assert.Equal(CommentStatus.New, Social.GetCommentsTree(item).Comments.Single().Status);

            Assert.True(Social.DeleteComment(saved.CommentID));

            Assert.Equal(CommentStatus.Deleted, Row(saved.CommentID).Status);
            Assert.Null(Row(saved.CommentID).PreviewMetadata);
            // The tree is read until it shows the Deleted status, since its refresh is not
            // immediate.
            Assert.True(Eventually(() => Social.GetCommentsTree(item).Comments.Single().Status == CommentStatus.Deleted));
            // An id with no row gives false.
            Assert.False(Social.DeleteComment(int.MaxValue));
        }

        [Fact]
        public void AddMentioStoresMentionsAndNotifiesForNoticeboardItems()
        {
            var item = NewItem();

            // One mention targets an item and one a content page. Both are stored, but only the
            // item mention is checked for a notification.
            var result = Social.AddMentio(new List<MentioDto> { Mention(item, PostType.NBItem, Oskar), Mention("page-7", PostType.ContentPage, Maja) });

            Assert.NotNull(result);
            Assert.Equal(new[] { _oskar }, Mentions(item).Select(m => m.ReceiverID));
            Assert.Equal(_ingrid, Mentions(item).Single().SenderID);
            Assert.Equal(new[] { _maja }, Mentions("page-7").Select(m => m.ReceiverID));
            // The notification goes from the sender's login to the receiver's login.
            Assert.True(Eventually(() => PushNotifier.Sent.Any(n => n.Kind == "ItemMention" && n.TargetId == int.Parse(item) && n.From == Ingrid && n.To == Oskar)));
        }

        [Fact]
        public void DismissMentionsRemovesTheGivenMentions()
        {
            var item = NewItem();
            Social.AddMentio(new List<MentioDto> { Mention(item, PostType.NBItem, Oskar), Mention(item, PostType.NBItem, Maja) });
            var oskars = Mentions(item).Single(m => m.ReceiverID == _oskar).MentioID;

            // Mentions are dismissed by MentioID; the other receiver's mention of the same item
            // stays.
            Assert.True(Social.DismissMentions(new[] { oskars }));

            Assert.Equal(new[] { _maja }, Mentions(item).Select(m => m.ReceiverID));
        }

        [Fact]
        public void DismissSPMentionsRemovesTheCurrentUsersMentionsOfATarget()
        {
            var page = "page-" + NewItem();
            Social.AddMentio(new List<MentioDto> { Mention(page, PostType.ContentPage, Oskar), Mention(page, PostType.ContentPage, Maja) });

            // An upper-cased login still finds the receiver's mentions, so logins match without
            // regard to case.
            As(Oskar.ToUpperInvariant());
            Assert.True(Social.DismissSPMentions(page));

            Assert.Equal(new[] { _maja }, Mentions(page).Select(m => m.ReceiverID));
        }

        [Fact]
        public void GetLikesListsWhoLikedAPost()
        {
            var item = NewItem();
            AddLike(item, PostType.NBItem, _oskar);
            AddLike(item, PostType.NBItem, _maja);
            // A like with the same id but PostType.Comment does not count as a like of the item.
            AddLike(item, PostType.Comment, _ingrid);

            Assert.Equal(new[] { Maja, Oskar }, Social.GetLikes(item, PostType.NBItem).Select(l => l.Principal.LoginName).OrderBy(l => l));
            Social.SetLikeStatus(item, PostType.Comment, false);   // a later comment may get this id
        }

        [Fact]
        public void LikeTogglesTheUsersLikeAndSetLikeStatusSetsIt()
        {
            var item = NewItem();
            AddLike(item, PostType.NBItem, _oskar);
            Func<string[]> likers = () => Social.GetLikes(item, PostType.NBItem).Select(l => l.Principal.LoginName).OrderBy(l => l).ToArray();

            // Like toggles: the first call adds the acting user's like and the second removes it.
            // A non-numeric item id gives false.
            Assert.True(Social.Like(item, PostType.NBItem));
            Assert.Equal(new[] { Ingrid, Oskar }, likers());
            Assert.True(Social.Like(item, PostType.NBItem));
            Assert.Equal(new[] { Oskar }, likers());
            Assert.False(Social.Like("not-a-number", PostType.NBItem));

            // SetLikeStatus sets rather than toggles, so calling true twice leaves exactly one
            // row.
            Assert.True(Social.SetLikeStatus(item, PostType.NBItem, true));
            Assert.True(Social.SetLikeStatus(item, PostType.NBItem, true));
            using (var db = new MeldeviaContainer())
            {
                Assert.Equal(1, db.Like.Count(l => l.TargetID == item && l.TargetType == PostType.NBItem && l.PrincipalID == _ingrid));
            }

            Assert.True(Social.SetLikeStatus(item, PostType.NBItem, false));
            Assert.Equal(new[] { Oskar }, likers());
        }

        [Fact]
        public void MarkSPItemAsReadRecordsTheReadOfACommentedPageOnce()
        {
            var page = "page-" + NewItem();
            Comment(page, PostType.ContentPage, "read me", _oskar);

            // Reading twice stores one row. A page without comments gets no read row at all.
            Social.MarkSPItemAsRead(page);
            Social.MarkSPItemAsRead(page);
            Social.MarkSPItemAsRead(page + "-uncommented");

            using (var db = new MeldeviaContainer())
            {
                Assert.Equal(new[] { _ingrid }, db.SP_Read.Where(r => r.TargetID == page).Select(r => r.PrincipalID));
                Assert.False(db.SP_Read.Any(r => r.TargetID == page + "-uncommented"));
            }
        }

        [Fact]
        public void TreesShowTheNewestCommentsFirstAndOlderOnesPageByPage()
        {
            var item = NewItem();
            // Comment i is posted i minutes after an hour ago, so ids[4] is the newest and ids[0]
            // the oldest.
            var ids = Enumerable.Range(0, 5).Select(i => Comment(item, PostType.NBItem, "c" + i, _oskar, i)).ToList();

            var first = Social.GetCommentsTree(item);
            // targetLastCommentId asks for the comments older than the given one.
            var older = Social.GetCommentsTree(item, targetLastCommentId: ids[2]);

            Assert.Equal(5, first.TargetTotalComments);
            // With five comments and pages of three: the first page holds ids 4, 3 and 2, newest
            // first, and the next page holds 1 and 0.
            Assert.Equal(new[] { ids[4], ids[3], ids[2] }, first.Comments.Select(c => c.CommentID));
            Assert.Equal(new[] { ids[1], ids[0] }, older.Comments.Select(c => c.CommentID));
        }

        [Fact]
        public void TreesNestRepliesDownToTheAllowedLevelAndCountAllReplies()
        {
            var items = new[] { NewItem(), NewItem() };
            foreach (var item in items)
            {
                var top = Comment(item, PostType.NBItem, "top", _oskar);
                // Four replies at minutes 0 to 3, and a further reply to the newest of them,
                // "reply 3".
                var replies = Enumerable.Range(0, 4).Select(i => Comment(top.ToString(), PostType.Comment, "reply " + i, _maja, i)).ToList();
                Comment(replies[3].ToString(), PostType.Comment, "reply to a reply", _ingrid);
            }

            // With the default level only direct replies are nested. The second item asks for two
            // levels.
            var oneLevel = Social.GetCommentsTree(items[0]).Comments.Single();
            var twoLevels = Social.GetCommentsTree(items[1], allowedlevel: 2).Comments.Single();

            // ChildCommentsCount counts all four replies, even though only the three newest are
            // listed.
            Assert.Equal(4, oneLevel.ChildCommentsCount);
            Assert.Equal(new[] { "reply 3", "reply 2", "reply 1" }, oneLevel.Comments.Select(c => c.Content));
            Assert.All(oneLevel.Comments, c => Assert.Equal(1, c.Level));
            // At one level the reply to "reply 3" is neither counted nor listed.
            Assert.Equal(0, oneLevel.Comments[0].ChildCommentsCount);
            Assert.Empty(oneLevel.Comments[0].Comments);
            Assert.Equal(1, twoLevels.Comments[0].ChildCommentsCount);
            Assert.Equal("reply to a reply", twoLevels.Comments[0].Comments.Single().Content);
            Assert.Equal(2, twoLevels.Comments[0].Comments.Single().Level);
        }

        [Fact]
        public void InTreesAuthorsMayEditAndDeleteAndNoticeboardAdminsDelete()
        {
            var item = NewItem();
            // Posted at minutes 0 and 1, so the tree lists the acting user's comment first.
            Comment(item, PostType.NBItem, "Oskar's", _oskar, 0);
            Comment(item, PostType.NBItem, "Ingrid's", _ingrid, 1);

            var asIngrid = Social.GetCommentsTree(item).Comments;
            // Acting as the fourth user, who may delete every comment but edit none.
            As(Nils);
            var asAdmin = Social.GetCommentsTree(item).Comments;

            Assert.Equal(new[] { true, false }, asIngrid.Select(c => c.CanEdit));
            Assert.Equal(new[] { true, false }, asIngrid.Select(c => c.CanDelete));
            Assert.Equal(new[] { false, false }, asAdmin.Select(c => c.CanEdit));
            Assert.Equal(new[] { true, true }, asAdmin.Select(c => c.CanDelete));
            // The read check runs as the fourth user, for whom no read has been stored.
            Assert.False(Social.GetCommentsTree(item).IsRead);
        }

        [Fact]
        public void AMentionIsStoredOncePerSenderReceiverAndTargetAndNeverForTheSenderThemself()
        {
            var item = NewItem();

            // The self-mention is dropped and the repeated mention by the same sender is not
            // stored again. The same receiver mentioned by a different sender is stored.
            Social.AddMentio(new List<MentioDto> { Mention(item, PostType.NBItem, Oskar), Mention(item, PostType.NBItem, Ingrid) });
            Social.AddMentio(new List<MentioDto> { Mention(item, PostType.NBItem, Oskar) });
            As(Maja);
            Social.AddMentio(new List<MentioDto> { Mention(item, PostType.NBItem, Oskar) });

            Assert.Equal(new[] { _ingrid + ">" + _oskar, _maja + ">" + _oskar }, Mentions(item).Select(m => m.SenderID + ">" + m.ReceiverID));
        }

        // The slip mended: liking an item cleared the caches of the root of the comment that has the item's id.
        [Fact]
        public void ChangingTheLikeOfAnItemClearsThatItemsCacheEvenWhenACommentHasTheSameId()
        {
            var other = NewItem();
            var item = Comment(other, PostType.NBItem, "a comment whose id is also an item's", _oskar).ToString();
            var cache = Ioc.Resolve<ICacheManager>();
            // Seeds a cache entry under the item's key, which the like change must remove.
            cache.ExecuteCached(() => "cached", CacheDuration.Long, "NB.FullItem." + item);

            Assert.True(Social.SetLikeStatus(item, PostType.NBItem, false));

            // The "fresh" factory only runs once the seeded entry is gone.
            Assert.True(Eventually(() => cache.ExecuteCached(() => "fresh", CacheDuration.Long, "NB.FullItem." + item) == "fresh"));
        }

        // Another test run on this machine may hold the port for a moment (the program's Graph is at 18050 in every run).
        private void Start(CloudStandInServer server, int port, string dataFile)
        {
            // Up to 100 retries at 200 ms each, about 20 seconds, before the error is let through.
            for (var attempt = 0; ; attempt++)
            {
                try
                {
                    server.Start(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", dataFile));
                    return;
                }
                catch (Exception) when (attempt < 100)
                {
                    try
                    {
                        // Stops a half-started server before the next try; any error from stopping
                        // it is ignored.
                        server.Stop();
                    }
                    catch (Exception)
                    {
                    }

                    Thread.Sleep(200);
                }
                catch (Exception)
                {
                    // xUnit does not dispose an instance whose constructor throws, so cleanup
                    // happens here before the error is rethrown.
                    Dispose();
                    throw;
                }
            }
        }

        private static string NewItem()
        {
            using (var db = new MeldeviaContainer())
            {
                // The item runs from now until a day later. SaveChanges assigns ItemID, which the
                // tests use as the item id in text form.
                var item = db.NB_Item.Add(new NB_Item { Heading = "Item", Content = "", Startdate = DateTime.UtcNow, Enddate = DateTime.UtcNow.AddDays(1), Created = DateTime.UtcNow, Modified = DateTime.UtcNow, AuthorID = 1, ContentTypeID = 1 });
                db.SaveChanges();
                return item.ItemID.ToString();
            }
        }

        private static void As(string login)
        {
            // Passing null ends acting as any user.
            CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, login);
        }

        private static bool Eventually(Func<bool> condition)
        {
            // Checks up to 100 times, 100 ms apart, about 10 seconds. The result of one final
            // check is returned.
            for (var i = 0; i < 100 && !condition(); i++)
            {
                Thread.Sleep(100);
            }

            return condition();
        }

        private static MentioDto Mention(string target, PostType type, string receiver)
        {
            // Only the receiver's login is given; the manager has to find the principal.
            return new MentioDto { TargetID = target, TargetType = type, Receiver = new PrincipalDto { LoginName = receiver, Type = PrincipalType.User } };
        }

        // The configuration file beside the program's assemblies with this link preview key, for the action.
        private static void WithLinkPreviewKey(string key, Action action)
        {
            // The program reads its configuration from beside SocialManager's assembly, so that
            // file is edited in place.
            var file = Path.Combine(Path.GetDirectoryName(typeof(SocialManager).Assembly.Location), "MeldeviaConfiguration.xml");
            var original = File.ReadAllText(file);
            try
            {
                var config = XDocument.Parse(original);
                config.Root.Element("Noticeboard").SetElementValue("LinkPreviewKey", key);
                config.Save(file);
                // Cached configuration is dropped so the new key is read on the next use.
                Ioc.Resolve<ICacheManager>().RemoveAll("MeldeviaConfiguration");
                action();
            }
            finally
            {
                // The original text is written back even if the action throws, and the cache is
                // cleared again.
                File.WriteAllText(file, original);
                Ioc.Resolve<ICacheManager>().RemoveAll("MeldeviaConfiguration");
            }
        }

        private static int User(string login, string name)
        {
            using (var db = new MeldeviaContainer())
            {
                // Reuses the principal if it exists, else adds it. The display name is overwritten
                // every time.
                var user = db.Principal.FirstOrDefault(p => p.LoginName == login && p.Type == PrincipalType.User)
                    ?? db.Principal.Add(new Principal { LoginName = login, Type = PrincipalType.User, LanguageTag = "en-us" });
                user.DisplayName = name;
                db.SaveChanges();
                return user.PrincipalID;
            }
        }

        // A comment posted the given minutes after an hour ago.
        private static int Comment(string target, PostType type, string content, int author, int minute = 0)
        {
            using (var db = new MeldeviaContainer())
            {
                // Post times are relative to now, so the newest and oldest ordering in trees
                // follows the minute argument.
                var posted = DateTimeOffset.Now.AddHours(-1).AddMinutes(minute);
                var comment = db.Comment.Add(new Comment { TargetID = target, TargetType = type, Content = content, AuthorID = author, Status = CommentStatus.New, DatePosted = posted });
                db.SaveChanges();
                return comment.CommentID;
            }
        }

        private static void AddLike(string target, PostType type, int principal)
        {
            using (var db = new MeldeviaContainer())
            {
                db.Like.Add(new Like { TargetID = target, TargetType = type, PrincipalID = principal, Timestamp = DateTime.Now });
                db.SaveChanges();
            }
        }

        private static void AddRead(int item, int principal)
        {
            using (var db = new MeldeviaContainer())
            {
                db.NB_Read.Add(new NB_Read { ItemID = item, PrincipalID = principal });
                db.SaveChanges();
            }
        }

        private static Comment Row(int commentId)
        {
            using (var db = new MeldeviaContainer())
            {
                // AsNoTracking reads the stored values as they are now, not from any context
                // cache.
                return db.Comment.AsNoTracking().Single(c => c.CommentID == commentId);
            }
        }

        private static List<Mentio> Mentions(string target)
        {
            using (var db = new MeldeviaContainer())
            {
                // Ordered by MentioID, which is insertion order.
                return db.Mentio.Where(m => m.TargetID == target).OrderBy(m => m.MentioID).ToList();
            }
        }

        // Collects the events posted to a web hook URL: (X-Meldevia-Event header, JSON body).
        private sealed class WebHookReceiver : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// Pairs of the X-Meldevia-Event header and the parsed JSON body, filled from listener
            /// callbacks.
            /// </summary>
            private readonly ConcurrentQueue<KeyValuePair<string, JObject>> _received = new ConcurrentQueue<KeyValuePair<string, JObject>>();

            public WebHookReceiver(string prefix)
            {
                _listener.Prefixes.Add(prefix);
                _listener.Start();
                // Each BeginGetContext accepts one request; OnContext arms the next.
                _listener.BeginGetContext(OnContext, null);
            }

            public IEnumerable<KeyValuePair<string, JObject>> Received => _received.ToArray();

            private void OnContext(IAsyncResult ar)
            {
                try
                {
                    var context = _listener.EndGetContext(ar);
                    // The listener is re-armed before this request is handled, so a request that
                    // follows is not missed.
                    _listener.BeginGetContext(OnContext, null);
                    using (var reader = new StreamReader(context.Request.InputStream))
                    {
                        _received.Enqueue(new KeyValuePair<string, JObject>(context.Request.Headers["X-Meldevia-Event"], JObject.Parse(reader.ReadToEnd())));
                    }

                    context.Response.StatusCode = 200;
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // stopped
                }
            }

            public void Dispose()
            {
                // Closing the listener makes a pending EndGetContext throw, and OnContext swallows
                // that.
                _listener.Close();
            }
        }
    }
}
