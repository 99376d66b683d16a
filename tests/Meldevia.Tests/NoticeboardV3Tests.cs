/*
 * Tests the Noticeboard V3 API. Most tests build their own channels, rights rows and items, call
 * the routes through TestProgram.Send as a login, and check the JSON, database rows or blob links
 * that result. The constructor starts the program and ensures three principals, cached as signed
 * in by User, and keeps two of their ids for rights rows. Channel and Item build rows and request
 * bodies; Get, Post and Send assert success and parse the reply, while Refused asserts failure and
 * returns the error text. Feature classes resolved from Ioc are called directly inside AsUser,
 * which puts the login into the logical call context.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Threading.Tasks;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.BLL.WebApiFilters;
using Briretro.DAL.EF.DAL;
using Meldevia.CloudStandIn;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.V3.Features;
using Xunit;

namespace Meldevia.Tests
{
    // Noticeboard V3 (006). Users are signed in by their login with their principal known to the principal manager (no
    // directory call); oEmbed pages come from the cloud stand-in on port 18090, uploaded images go to Azurite.
    public class NoticeboardV3Tests
    {
        private const string Api = "api/meldevia/noticeboard/v3/";
        private const string Admin = "nbadmin@contoso.com", Nina = "nina@contoso.com", Olav = "olav@contoso.com";
        /// <summary>
        /// Term set id used both for the tags put on items and for the tags route.
        /// </summary>
        private const string TermSet = "8ed8c9ea-7052-4c1d-a4d7-b9c10bffea6f";
        /// <summary>
        /// Principal ids of the two users, used in rights rows and in the authorIds filter.
        /// </summary>
        private readonly int _nina, _olav;

        public NoticeboardV3Tests()
        {
            // The administrator's principal is ensured as well, but its id is not kept because no
            // rights row here names it.
            TestProgram.Start();
            User(Admin);
            _nina = User(Nina);
            _olav = User(Olav);
        }

        /// <summary>
        /// Without parameters only the active types come back, in the order shown. includeInactive
        /// adds inactive ones such as Office365Video, select trims each object to the named
        /// properties, and an unknown property name is a BadRequest.
        /// </summary>
        [Fact]
        public void ContentTypesListTheActiveOnesOrAll()
        {
            Assert.Equal(new[] { "News", "Video", "RSS", "CorporateNews" }, Get("contenttypes", Nina).Select(c => (string)c["Name"]));
            Assert.False((bool)Get("contenttypes?includeInactive=true", Nina).Single(c => (string)c["Name"] == "Office365Video")["Active"]);
            Assert.Equal(new[] { "Name" }, Get("contenttypes?select=Name", Nina).SelectMany(c => ((JObject)c).Properties().Select(p => p.Name)).Distinct());
            Assert.Equal(HttpStatusCode.BadRequest, TestProgram.Send(HttpMethod.Get, Api + "contenttypes?select=Colour", Nina).StatusCode);
        }

        /// <summary>
        /// An unknown id is answered with OK and a JSON null, not with NotFound.
        /// </summary>
        [Fact]
        public void ContentTypeIsFoundById()
        {
            Assert.Equal("Video", (string)Get("contenttypes/2", Nina)["Name"]);
            Assert.Equal(JTokenType.Null, Get("contenttypes/99", Nina).Type);
        }

        /// <summary>
        /// Called directly inside AsUser: an ordinary user gets UnauthorizedAccessException,
        /// malformed JSON gets ArgumentException, and valid JSON becomes the MetaData of content
        /// type 3.
        /// </summary>
        [Fact]
        public void UpdateContentTypesIsForNoticeboardAdminsWithValidJson()
        {
            var update = Ioc.Resolve<UpdateContentTypes>();
            AsUser(Nina, () => Assert.Throws<UnauthorizedAccessException>(() => update.UpdateContentTypesAsync(3, "{}").GetAwaiter().GetResult()));
            AsUser(Admin, () => Assert.Throws<ArgumentException>(() => update.UpdateContentTypesAsync(3, "{icon:").GetAwaiter().GetResult()));
            AsUser(Admin, () => update.UpdateContentTypesAsync(3, "{\"icon\":\"rss\"}").GetAwaiter().GetResult());

            Assert.Equal("rss", (string)JObject.Parse((string)Get("contenttypes/3", Nina)["MetaData"])["icon"]);
        }

        /// <summary>
        /// Rights follow inheritance. Root channel 1 is only readable and is left out by the
        /// writable filter, Local has no rows and takes level 2 from its parent, and Notes' own
        /// level 1 row wins over the parent's 2. Board breaks inheritance with no rows, so it is
        /// hidden and fetched as null for the user, while the administrator sees it at level 2.
        /// </summary>
        [Fact]
        public void ChannelsListTheReadableOnesWithTheUsersRights()
        {
            var name = "News " + Guid.NewGuid().ToString("N");
            var news = Channel(name, rights: new[] { Tuple.Create(_nina, 2, false) });
            var local = Channel("Local", parent: news);
            var notes = Channel("Notes", parent: news, rights: new[] { Tuple.Create(_nina, 1, false) });
            var board = Channel("Board", breakInherit: true);

            var channels = Get("channels", Nina);
            Assert.Equal(1, (int)channels.Single(c => (int)c["Id"] == 1)["RightsLevel"]);
            Assert.Equal(new[] { 2, 2, 1 }, new[] { news, local, notes }.Select(id => (int)channels.Single(c => (int)c["Id"] == id)["RightsLevel"]));
            Assert.DoesNotContain(channels, c => (int)c["Id"] == board);
            Assert.DoesNotContain(Get("channels?filters=writable", Nina), c => (int)c["Id"] == 1);
            // The channel search is case-insensitive; the Guid in the name keeps other channels
            // from matching, since this file deletes none.
            Assert.Equal(new[] { news }, Get("channels?channelSearchTerm=" + name.ToUpperInvariant(), Nina).Select(c => (int)c["Id"]));
            Assert.Equal(news, (int)Get("channels/" + local, Nina)["ParentId"]);
            Assert.Equal(JTokenType.Null, Get("channels/" + board, Nina).Type);
            Assert.Equal(2, (int)Get("channels/" + board, Admin)["RightsLevel"]);
        }

        /// <summary>
        /// Worked counts: the items run from -1 to 1, -3 to -2 and 2 to 3 days, so current,
        /// archived and future count 1 each and all 3 together. The first two were posted by the
        /// user, so mine counts 2, and current,mine gives 1, showing that several filters narrow
        /// together.
        /// </summary>
        [Fact]
        public void ChannelItemCountsFollowTheItemFilters()
        {
            var channel = Channel("Filters", rights: new[] { Tuple.Create(_nina, 2, false) });
            var term = Guid.NewGuid().ToString("N");
            Post("items", Item("Current", channel, start: -1, end: 1), Nina);
            Post("items", Item("Archived", channel, start: -3, end: -2), Nina);
            Post("items", Item("Future " + term, channel, start: 2, end: 3), Admin);
            Func<string, int> count = query => (int)Get($"channels/{channel}?{query}", Nina)["ItemCount"];

            Assert.Equal(new[] { 3, 1, 1, 1, 2, 1 }, new[] { "", "filters=current", "filters=archived", "filters=future", "filters=mine", "filters=current,mine" }.Select(count));
            // An item search term also narrows the count, and the channel list keeps only channels
            // holding a matching item.
            Assert.Equal(1, count("itemSearchTerm=" + term.ToUpperInvariant()));
            Assert.Equal(new[] { channel }, Get("channels?itemSearchTerm=" + term, Nina).Select(c => (int)c["Id"]));
        }

        /// <summary>
        /// Three matching items are readable, so TotalCount is 3 and take=1&amp;skip=1 returns the
        /// second one, rss. The expected order follows the start dates, newest first: news at -1,
        /// rss at -2 and old at -4 days.
        /// </summary>
        [Fact]
        public void ItemFeedPagesAndFiltersTheItemsTheUserReads()
        {
            var term = Guid.NewGuid().ToString("N");
            var channel = Channel("Feed", rights: new[] { Tuple.Create(_nina, 2, false), Tuple.Create(_olav, 2, false) });
            var archive = Channel("Feed archive", rights: new[] { Tuple.Create(_nina, 1, false), Tuple.Create(_olav, 2, false) });
            var tagged = Item("News " + term, channel, start: -1);
            tagged["Tags"] = JArray.Parse("[{\"Id\":\"" + Guid.NewGuid() + "\",\"TermSetId\":\"" + TermSet + "\",\"Labels\":[{\"Language\":1033,\"Value\":\"Finance\"}]}]");
            int news = (int)Post("items", tagged, Nina)["Id"], rss = (int)Post("items", Item("RSS " + term, channel, contentType: 3, start: -2), Olav)["Id"];
            int old = (int)Post("items", Item("Old " + term, archive, start: -4, end: -3), Olav)["Id"];
            // Its channel has broken inheritance and no rights rows, so this item must not appear
            // in any of the user's results.
            NoticeboardData.Item("Closed " + term, Channel("Closed", breakInherit: true), _olav);
            Func<string, int[]> ids = query => Get("items?searchTerm=" + term + "&" + query, Nina)["Items"].Select(i => (int)i["Id"]).ToArray();
            Func<double, string> date = days => Uri.EscapeDataString(DateTimeOffset.UtcNow.AddDays(days).ToString("o"));

            var page = Get("items?searchTerm=" + term.ToUpperInvariant() + "&take=1&skip=1", Nina);
            Assert.Equal(new[] { 3, rss }, new[] { (int)page["TotalCount"], (int)page["Items"].Single()["Id"] });
            Assert.Equal(new[] { news, rss, old }, ids(""));
            Assert.Equal(new[] { news }, ids("filters=mine"));
            // current drops old, which ended three days ago. By the same arithmetic, a start
            // between -3 and -1.5 days picks only rss, minEndDate now keeps the two items ending
            // in 30 days, and maxEndDate now keeps only old.
            Assert.Equal(new[] { news, rss }, ids("filters=current"));
            Assert.Equal(new[] { rss }, ids("contentTypes=rss"));
            Assert.Equal(new[] { old }, ids("channelIds=" + archive));
            Assert.Equal(new[] { rss, old }, ids("authorIds=" + _olav));
            Assert.Equal(new[] { rss }, ids("minStartDate=" + date(-3) + "&maxStartDate=" + date(-1.5)));
            Assert.Equal(new[] { news, rss }, ids("minEndDate=" + date(0)));
            Assert.Equal(new[] { old }, ids("maxEndDate=" + date(0)));
            using (var db = new MeldeviaContainer())
            {
                // A read row for rss, so the unread filter leaves only the other two items.
                db.NB_Read.Add(new NB_Read { ItemID = rss, PrincipalID = _nina });
                db.SaveChanges();
            }

            Assert.Equal(new[] { news, old }, ids("filters=unread"));
            var item = Get("items?searchTerm=" + term, Nina)["Items"][0];
            Assert.Equal(new object[] { Nina, "News", 2, false }, new object[] { (string)item["Author"]["LoginName"], (string)item["ContentType"]["Name"], (int)item["Channels"].Single()["RightsLevel"], (bool)item["ReadByCurrentUser"] });
            // Tag filtering is checked through GetItems directly, with ListOptions carrying the
            // new tag's id.
            var byTag = new GetItems.ListOptions { searchTerm = term, tagIds = (string)tagged["Tags"][0]["Id"] };
            AsUser(Nina, () => Assert.Equal(new[] { news }, Ioc.Resolve<GetItems>().GetItemsAsync(byTag).GetAwaiter().GetResult().Select(i => i.Id)));
        }

        /// <summary>
        /// Rows are added straight to the database: a comment on the item, a reply to that comment,
        /// and one like on each. The item is expected with a comment TotalCount of 2, counting the
        /// reply, and 1 for its own likes.
        /// </summary>
        [Fact]
        public void ItemComesWithItsCommentsAndLikesWhenAskedFor()
        {
            var channel = Channel("Social", breakInherit: true, rights: new[] { Tuple.Create(_nina, 2, false) });
            var id = (int)Post("items", Item("Social", channel), Nina)["Id"];
            using (var db = new MeldeviaContainer())
            {
                var comment = db.Comment.Add(new Comment { TargetID = id.ToString(), TargetType = PostType.NBItem, Content = "Nice", AuthorID = _olav, Status = CommentStatus.New, DatePosted = DateTimeOffset.Now.AddMinutes(-2) });
                // Saved before the reply so that the comment has its CommentID, which the reply
                // and the second like use as TargetID.
                db.SaveChanges();
                db.Comment.Add(new Comment { TargetID = comment.CommentID.ToString(), TargetType = PostType.Comment, Content = "Thanks", AuthorID = _nina, Status = CommentStatus.New, DatePosted = DateTimeOffset.Now.AddMinutes(-1) });
                db.Like.Add(new Like { TargetID = id.ToString(), TargetType = PostType.NBItem, PrincipalID = _olav, Timestamp = DateTime.Now });
                db.Like.Add(new Like { TargetID = comment.CommentID.ToString(), TargetType = PostType.Comment, PrincipalID = _nina, Timestamp = DateTime.Now });
                db.SaveChanges();
            }

            var item = Get("items/" + id + "?maxCommentsToGet=5&maxLikesToGet=5", Nina);
            var comment1 = item["Comments"]["Items"].Single();
            Assert.Equal(new object[] { 2, 1, false, Olav }, new object[] { (int)item["Comments"]["TotalCount"], (int)item["Likes"]["TotalCount"], (bool)item["LikedByCurrentUser"], (string)item["Likes"]["Items"].Single()["Author"]["LoginName"] });
            Assert.Equal(new object[] { "Nice", Olav, true, Nina, "Thanks" }, new object[] { (string)comment1["Content"], (string)comment1["Author"]["LoginName"], (bool)comment1["LikedByCurrentUser"], (string)comment1["Likes"]["Items"].Single()["Author"]["LoginName"], (string)comment1["Replies"]["Items"].Single()["Content"] });

            // Without maxCommentsToGet and maxLikesToGet the totals stay, but no comment or like
            // items are sent.
            var plain = Get("items/" + id, Nina);
            Assert.Equal(new[] { 2, 0, 0 }, new[] { (int)plain["Comments"]["TotalCount"], plain["Comments"]["Items"].Count(), plain["Likes"]["Items"].Count() });
            // The comment's author has no rights row in this broken-inheritance channel, so that
            // user gets the item as null.
            Assert.Equal(JTokenType.Null, Get("items/" + id, Olav).Type);
        }

        /// <summary>
        /// The created item must name the poster as Author and the given id as AlternateAuthor, and
        /// its channel link, tag and Danish translation land in their own tables. A PUT by the
        /// administrator changes the heading, keeps the author and leaves a single channel link.
        /// </summary>
        [Fact]
        public void ItemIsCreatedAndUpdated()
        {
            var channel = Channel("Opening", rights: new[] { Tuple.Create(_nina, 2, false) });
            var item = Item("Opening", channel);
            item["AlternateAuthor"] = new JObject { ["Id"] = _olav };
            item["Tags"] = JArray.Parse("[{\"Id\":\"" + Guid.NewGuid() + "\",\"TermSetId\":\"" + TermSet + "\",\"Labels\":[{\"Language\":1033,\"Value\":\"Finance\"}]}]");
            item["Translations"] = JArray.Parse("[{\"LanguageCode\":\"da-dk\",\"TranslatedValues\":{\"heading\":\"Åbning\"}}]");

            var created = Post("items", item, Nina);
            var id = (int)created["Id"];
            Assert.Equal(new[] { Nina, Olav }, new[] { created["Author"], created["AlternateAuthor"] }.Select(a => (string)a["LoginName"]));
            Assert.Equal("News", (string)created["ContentType"]["Name"]);
            Assert.Equal(2, (int)created["Channels"].Single()["RightsLevel"]);
            using (var db = new MeldeviaContainer())
            {
                Assert.Equal("Opening", db.NB_Item.Find(id).Heading);
                Assert.Equal(channel, db.NB_Channel_Item.Single(ci => ci.NB_Item_ItemID == id).NB_Channel_ChannelID);
                Assert.Contains("Finance", db.NB_ItemTag.Single(t => t.ItemID == id).Labels);
                Assert.Contains("Åbning", db.NB_ItemTranslation.Single(t => t.ItemID == id && t.LanguageCode == "da-dk").TranslatedValues);
            }

            created["Heading"] = "Opening hours";
            var updated = Send(HttpMethod.Put, "items/" + id, created, Admin);
            Assert.Equal(new[] { "Opening hours", Nina }, new[] { (string)updated["Heading"], (string)updated["Author"]["LoginName"] });
            using (var db = new MeldeviaContainer())
            {
                Assert.Equal("Opening hours", db.NB_Item.Find(id).Heading);
                Assert.Single(db.NB_Channel_Item.Where(ci => ci.NB_Item_ItemID == id));
            }

            // A PUT to items/0 is refused with an id not defined message.
            Assert.Contains("id not defined", Refused(HttpMethod.Put, "items/0", created, Admin));
        }

        /// <summary>
        /// Each refusal names its exception type in the body: a channel that cannot contain items,
        /// content type 4 or an unknown type, an unknown alternate author id, and a channel without
        /// rights.
        /// </summary>
        [Fact]
        public void ItemRulesRefuseWhatCannotBeSaved()
        {
            var channel = Channel("Rules", rights: new[] { Tuple.Create(_nina, 2, false), Tuple.Create(_olav, 2, true) });
            var folder = Channel("Folder", canContainItems: false, rights: new[] { Tuple.Create(_nina, 2, false) });
            var closed = Channel("Closed", breakInherit: true);

            Assert.Contains("ChannelCannotContainItemsException", Refused(HttpMethod.Post, "items", Item("Folder", folder), Nina));
            Assert.Contains("InvalidContentTypeException", Refused(HttpMethod.Post, "items", Item("Inactive", channel, contentType: 4), Nina));
            Assert.Contains("InvalidContentTypeException", Refused(HttpMethod.Post, "items", Item("Unknown", channel, contentType: 99), Nina));
            var stranger = Item("Stranger", channel);
            stranger["AlternateAuthor"] = new JObject { ["Id"] = 99999 };
            Assert.Contains("InvalidPrincipalException", Refused(HttpMethod.Post, "items", stranger, Nina));
            Assert.Contains("UnauthorizedAccessException", Refused(HttpMethod.Post, "items", Item("Closed", closed), Nina));

            // The other user's rights row has CanOnlyEditItsOwn set, so that user may not update
            // this item but may update an item of their own.
            var ninas = Post("items", Item("Nina's", channel), Nina);
            Assert.Contains("UnauthorizedAccessException", Refused(HttpMethod.Put, "items/" + ninas["Id"], ninas, Olav));
            var olavs = Post("items", Item("Olav's", channel), Olav);
            olavs["Heading"] = "Olav's own";
            Assert.Equal("Olav's own", (string)Send(HttpMethod.Put, "items/" + olavs["Id"], olavs, Olav)["Heading"]);
        }

        /// <summary>
        /// The CloudStandInServer on port 18090 serves the video page. The saved ExtendedProperties
        /// must hold oembed keyed by the single width 640, and the thumbnail both as videoImage and
        /// as videoImageV3's original.
        /// </summary>
        [Fact]
        public void VideoItemGetsItsOembedVariations()
        {
            var channel = Channel("Videos", rights: new[] { Tuple.Create(_nina, 2, false) });
            var item = Item("Launch", channel, contentType: 2);
            item["ExtendedProperties"] = new JObject { ["link"] = "http://127.0.0.1:18090/video.html" };
            using (Cloud())
            {
                var properties = Post("items", item, Nina)["ExtendedProperties"];
                Assert.Equal(new[] { "640" }, ((JObject)properties["oembed"]).Properties().Select(p => p.Name));
                Assert.Equal("http://127.0.0.1:18090/launch.jpg", (string)properties["videoImage"]);
                Assert.Equal("http://127.0.0.1:18090/launch.jpg", (string)properties["videoImageV3"]["original"]);
            }
        }

        /// <summary>
        /// The expected image is the 640 thumbnail, the widest answer that has one, given as the
        /// relative URL the listener returned.
        /// </summary>
        [Fact]
        public void VideoImageIsTheWidestThumbnailThereIs()
        {
            var item = Item("Clip", Channel("Clips", rights: new[] { Tuple.Create(_nina, 2, false) }), contentType: 2);
            item["ExtendedProperties"] = new JObject { ["link"] = "http://127.0.0.1:18091/clip" };
            using (var listener = new HttpListener())
            {
                // The page's oEmbed answers each width asked for; the widest (1024) has no thumbnail.
                listener.Prefixes.Add("http://127.0.0.1:18091/");
                listener.Start();
                Task.Run(() =>
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        var width = context.Request.QueryString["maxwidth"];
                        using (var writer = new StreamWriter(context.Response.OutputStream))
                        {
                            writer.Write(width == null ? "<link rel='alternate' type='application/json+oembed' href='/o'>"
                                : "{\"type\":\"video\",\"width\":" + width + (width == "1024" ? "" : ",\"thumbnail_url\":\"/" + width + ".jpg\"") + "}");
                        }

                        context.Response.Close();
                    }
                });
                var properties = Post("items", item, Nina)["ExtendedProperties"];
                Assert.Equal(new[] { "/640.jpg", "/640.jpg" }, new[] { (string)properties["videoImage"], (string)properties["videoImageV3"]["original"] });
            }
        }

        /// <summary>
        /// An 800 by 600 PNG is uploaded as a JSON string of base64, and five links come back: the
        /// original and sizes 320 to 1920. Sizes above 800 stay at 800 wide, so no image is
        /// enlarged.
        /// </summary>
        [Fact]
        public void ImageUploadStoresEachAllowedSizeInBlobStorage()
        {
            Azurite.EnsureStarted(TestProgram.DataFolder);
            var image = JsonConvert.SerializeObject(Convert.ToBase64String(Picture(800, 600, ImageFormat.Png)));

            var links = Post("imageupload", image, Nina)["Links"].Select(l => (string)l).ToList();
            // Substring(32) drops the first 32 characters of each file name, leaving the size
            // suffix.
            Assert.Equal(new[] { "", "_320", "_640", "_1024", "_1920" }, links.Select(l => Path.GetFileNameWithoutExtension(l).Substring(32)));
            using (var web = new WebClient())
            {
                Assert.Equal(new[] { 800, 320, 640, 800, 800 }, links.Select(l => Width(web.DownloadData(l))));
            }

            // With preferredSize=700 only the 1024 link is returned, the smallest listed size not
            // below 700.
            Assert.Equal(new[] { links[3] }, Post("imageupload?preferredSize=700", image, Nina)["Links"].Select(l => (string)l));
            // A tiny BMP is a BadRequest, and a string that is not base64 is an
            // UnsupportedMediaType.
            Assert.Equal(HttpStatusCode.BadRequest, TestProgram.Send(HttpMethod.Post, Api + "imageupload", Nina, JsonConvert.SerializeObject(Convert.ToBase64String(Picture(8, 8, ImageFormat.Bmp)))).StatusCode);
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, TestProgram.Send(HttpMethod.Post, Api + "imageupload", Nina, "\"no image!\"").StatusCode);
        }

        /// <summary>
        /// Only the video page gives an oEmbed answer; the article page is answered with a JSON
        /// null.
        /// </summary>
        [Fact]
        public void OembedAnswersForVideoPagesOnly()
        {
            using (Cloud())
            {
                var video = Get("oembed?maxWidth=320&url=" + Uri.EscapeDataString("http://127.0.0.1:18090/video.html"), Nina);
                Assert.Equal(new[] { "video", "640" }, new[] { (string)video["Type"], (string)video["Width"] });
                Assert.Equal(JTokenType.Null, Get("oembed?url=" + Uri.EscapeDataString("http://127.0.0.1:18090/article.html"), Nina).Type);
            }
        }

        /// <summary>
        /// The tags come from the noticeboard tenant file, set here and unset in finally. Labels
        /// are picked by language id, 1033 for English and 1030 for Danish.
        /// </summary>
        [Fact]
        public void TagsAreTheTermsOfATermSetWithTheirLabels()
        {
            Microsoft.SharePoint.Client.SharePointStandIn.TenantFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "noticeboard-tenant.json");
            try
            {
                var host = "?SPHostUrl=" + Uri.EscapeDataString("https://contoso.sharepoint.com");
                var tags = Get("tags/" + TermSet + host, Nina);
                Assert.Equal(new[] { "Finance", "Budget" }, tags.Select(t => (string)t["Labels"].First(l => (int)l["Language"] == 1033)["Value"]));
                Assert.Equal("Økonomi", (string)tags[0]["Labels"].Single(l => (int)l["Language"] == 1030)["Value"]);
                Assert.Equal(TermSet, (string)tags[1]["TermSetId"]);
                Assert.Equal(new[] { "Labels" }, Get("tags/" + TermSet + host + "&select=Labels", Nina).SelectMany(t => ((JObject)t).Properties().Select(p => p.Name)).Distinct());
            }
            finally
            {
                Microsoft.SharePoint.Client.SharePointStandIn.TenantFile = null;
            }
        }

        // A user in the database whom the principal manager knows as signed in.
        private static int User(string login)
        {
            using (var db = new MeldeviaContainer())
            {
                // An existing row is reused, so the class can be built for every test without
                // adding duplicates.
                var user = db.Principal.FirstOrDefault(p => p.LoginName == login)
                    ?? db.Principal.Add(new Principal { LoginName = login, DisplayName = login.Split('@')[0], Type = PrincipalType.User, LanguageTag = "en-us" });
                db.SaveChanges();
                // Caches a PrincipalDto under Principal. plus the login, so a request made as that
                // login finds the user there.
                Ioc.Resolve<ICacheManager>().ExecuteCached(() => new PrincipalDto(user), CacheDuration.Long, CacheDuration.Medium, "Principal." + login);
                return user.PrincipalID;
            }
        }

        // A channel under the root (or a parent) with rights rows (principal, 1 read / 2 write, can only edit its own).
        private static int Channel(string name, int parent = 1, bool canContainItems = true, bool breakInherit = false, Tuple<int, int, bool>[] rights = null)
        {
            using (var db = new MeldeviaContainer())
            {
                // Saved first so the new ChannelID exists for the rights rows; a null rights array
                // adds no rows.
                var channel = db.NB_Channel.Add(new NB_Channel { Name = name, ParentChannelID = parent, CanContainItems = canContainItems, BreakRightsInherit = breakInherit });
                db.SaveChanges();
                db.NB_ChannelRights.AddRange((rights ?? new Tuple<int, int, bool>[0]).Select(r => new NB_ChannelRights { ChannelID = channel.ChannelID, PrincipalID = r.Item1, RightsLevel = r.Item2, CanOnlyEditItsOwn = r.Item3 }));
                db.SaveChanges();
                return channel.ChannelID;
            }
        }

        // An item for POST/PUT, running from start to end days from now.
        private static JObject Item(string heading, int channel, int contentType = 1, int start = -1, int end = 30)
        {
            // Start and End are taken from UtcNow at each call, so the defaults of -1 and 30 days
            // make an item current.
            return new JObject
            {
                ["Heading"] = heading,
                ["Content"] = "<p>" + heading + "</p>",
                ["Start"] = DateTimeOffset.UtcNow.AddDays(start),
                ["End"] = DateTimeOffset.UtcNow.AddDays(end),
                ["ContentType"] = new JObject { ["Id"] = contentType },
                ["Channels"] = new JArray(new JObject { ["Id"] = channel })
            };
        }

        private static void AsUser(string login, Action action)
        {
            // The login is stored under the principal header name, and cleared in finally so later
            // code on this context does not run as that user.
            CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, login);
            try
            {
                action();
            }
            finally
            {
                CallContext.LogicalSetData(CurrentRequestHandler.PrincipalHeader, null);
            }
        }

        private static CloudStandInServer Cloud()
        {
            // The caller disposes the returned server, as the tests do with using.
            var cloud = new CloudStandInServer();
            cloud.Start(18090, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "noticeboard-cloud.json"));
            return cloud;
        }

        private static JToken Get(string path, string user)
        {
            var response = TestProgram.Send(HttpMethod.Get, Api + path, user);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(response.Read());
        }

        private static JToken Post(string path, object body, string user)
        {
            return Send(HttpMethod.Post, path, body, user);
        }

        private static JToken Send(HttpMethod method, string path, object body, string user)
        {
            // A string body is sent as it is, as the image upload needs; anything else is sent as
            // its ToString, the JSON text.
            var response = TestProgram.Send(method, Api + path, user, body as string ?? body.ToString());
            Assert.True(response.IsSuccessStatusCode, response.Read());
            return JToken.Parse(response.Read());
        }

        // The error a refused call answers with (its exception type and message).
        private static string Refused(HttpMethod method, string path, JToken body, string user)
        {
            // Fails the test if the call succeeded; the returned body holds the error text the
            // assertions search.
            var response = TestProgram.Send(method, Api + path, user, body.ToString());
            Assert.False(response.IsSuccessStatusCode);
            return response.Read();
        }

        private static byte[] Picture(int width, int height, ImageFormat format)
        {
            // A bitmap of the given size, filled with one colour and saved in the given format.
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.SteelBlue);
                }

                bitmap.Save(stream, format);
                return stream.ToArray();
            }
        }

        private static int Width(byte[] image)
        {
            // Width of an encoded image, used to check each stored size.
            using (var stream = new MemoryStream(image))
            using (var picture = System.Drawing.Image.FromStream(stream))
            {
                return picture.Width;
            }
        }
    }
}
