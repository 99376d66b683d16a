 /*
  * Keeps the social data attached to posts: mentions, comments, likes and per-user read marks.
  * Each call opens its own short-lived MeldeviaContainer, and a few steps use raw SQL MERGE
  * statements. Writes to comments or likes then clear cached comment trees and item results
  * through ClearCommentsTreeCache, which finds the root item inside a queued background work item.
  * Push notifications are started with Task.Run and are not awaited. Reads return either flat
  * comment lists or a recursive comment tree, cached per root, type, target, paging cursor and
  * principal, because the edit, delete and like flags depend on the caller. Many public methods
  * log failures and return null or false rather than throw.
  */
 using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using System.Xml.XPath;
using AutoMapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Briretro.BLL.Events;
using Briretro.BLL.IoC;
using Briretro.BLL.Objects;
using Briretro.BLL.Objects.Admin.Server;
using Briretro.BLL.Objects.ContractResolvers;
using Briretro.BLL.Objects.Social;
using Briretro.BLL.Utilities;
using Briretro.BLL.WebHooks.Events;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    /// <summary>
    /// All services come in through the constructor, and the only state the class keeps is those
    /// injected references, so one instance can serve many calls in sequence. Data access creates a
    /// new MeldeviaContainer inside each method instead of sharing a context.
    /// </summary>
    public class SocialManager
    {
        /// <summary>
        /// The injected collaborators. _userInfo gives the current login name used for ownership
        /// checks. _principalManager resolves and creates principals. _rightsManager answers role
        /// questions. _configurationManager supplies the XML settings read with XPath.
        /// _cacheManager holds comment trees and item results. _webHooksInvoker publishes comment
        /// events.
        /// </summary>
        private readonly ILogger _logger;
        private readonly IPrincipalManager _principalManager;
        private readonly IRightsManager _rightsManager;
        private readonly IUserInfo _userInfo;
        private readonly IConfigurationManager _configurationManager;
        private readonly IWebHooksInvoker _webHooksInvoker;
        private readonly ICacheManager _cacheManager;

        public SocialManager(IUserInfo userInfo, ILogger logger, IRightsManager rightsManager, IPrincipalManager principalManager, IConfigurationManager configManager, ICacheManager cacheManager, IWebHooksInvoker webHooksInvoker)
        {
            _userInfo = userInfo;
            _logger = logger;
            _rightsManager = rightsManager;
            _principalManager = principalManager;
            _configurationManager = configManager;
            _cacheManager = cacheManager;
            _webHooksInvoker = webHooksInvoker;
        }

        #region "Mentio" Methods

        /// <summary>
        /// Stores one Mentio row per distinct sender, receiver and target, and starts a push
        /// notification for mentions on PostType.NBItem targets. On success it returns the same
        /// list it was given, with Sender and Receiver filled in for the NBItem entries. On any
        /// exception it logs and returns null; since SaveChanges runs once at the end, a failure
        /// part way through leaves no rows saved.
        /// </summary>
        public object AddMentio(List<MentioDto> mentioDtoList)
        {
            try
            {
                using (var ctx = new MeldeviaContainer())
                {
                    // The sender is the current principal for the whole batch. Each receiver is
                    // made to exist with EnsurePrincipal, so a mention of a login with no
                    // principal row yet creates one.
                    var sender = _principalManager.GetCurrentPrincipal();

                    foreach (var mentioDto in mentioDtoList.Distinct())
                    {
                        var receiver = _principalManager.EnsurePrincipal(mentioDto.Receiver);

                        // notify the user who has been mentioned
                        if (mentioDto.TargetType == PostType.NBItem)
                        {
                            int iItemID;
                            if (int.TryParse(mentioDto.TargetID, out iItemID))
                            {
                                mentioDto.Sender = sender;
                                mentioDto.Receiver = receiver;

                                // This is fire-and-forget. The notifier is resolved from the IoC
                                // container inside the task, and any exception it throws is not
                                // observed by this method.
                                Task.Run(() => Briretro.BLL.IoC.Ioc.Resolve<IPushNotifier>().NotifyItemMention(iItemID, mentioDto));
                            }
                        }

                        //send mention only if the sender and the receiver are not the same
                        if (mentioDto.Receiver.LoginName != sender.LoginName)
                        {
                            // Skips a row when the database already holds the same sender,
                            // receiver, target type and target ID, so repeating a mention does not
                            // create duplicates.
                            if (!ctx.Mentio.Any(m => m.SenderID == sender.PrincipalID
                                                     && m.ReceiverID == receiver.PrincipalID
                                                     && m.TargetType == mentioDto.TargetType
                                                     && m.TargetID == mentioDto.TargetID))
                            {
                                var mentio = new Mentio
                                {
                                    Timestamp = DateTime.Now,
                                    TargetID = mentioDto.TargetID,
                                    TargetType = mentioDto.TargetType,
                                    ReceiverID = receiver.PrincipalID,
                                    SenderID = sender.PrincipalID
                                };
                                ctx.Mentio.Add(mentio);
                            }
                        }
                    }
                    ctx.SaveChanges();
                }
                return mentioDtoList;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error occurred during the 'AddMentio' operation. Error message: {0}", ex.Message), ex);
                return null;
            }
        }

        /// <summary>
        /// Maps a Comment entity to its DTO for the current user. The comment's Principal must be
        /// loaded or lazily loadable, because the author fields and ownership test read it. CanEdit
        /// is true only for the author, while CanDelete is also true for admins. Each call runs a
        /// separate GetLikes query, so mapping N comments costs N extra round trips.
        /// </summary>
        public CommentDto ConvertCommentToDto(Comment comment, bool isAdmin)
        {
            return new CommentDto
            {
                DatePosted = comment.DatePosted.DateTime,
                DateModified = comment.DateModified == null ? (DateTime?)null : comment.DateModified.Value.DateTime,
                Content = comment.Content,
                Status = comment.Status,
                Preview = comment.Preview,
                CommentID = comment.CommentID,
                Picture = comment.Picture,
                ExtendedProperties = comment.ExtendedProperties,
                CanEdit = (comment.Principal.LoginName == _userInfo.LoginName),
                CanDelete = (comment.Principal.LoginName == _userInfo.LoginName) || isAdmin,
                PreviewMetadata = comment.PreviewMetadata,
                // find likes for this comment
                Likes = GetLikes(comment.CommentID.ToString(CultureInfo.InvariantCulture), PostType.Comment),
                TargetType = comment.TargetType,
                TargetID = comment.TargetID,
                Author = new PrincipalDto
                {
                    PrincipalID = comment.Principal.PrincipalID,
                    LoginName = comment.Principal.LoginName,
                    DisplayName = comment.Principal.DisplayName,
                    Type = comment.Principal.Type
                }
            };
        }

        /// <summary>
        /// Soft-deletes a comment. The row stays in the table with status Deleted and its preview
        /// metadata cleared, so counts that include every row still include it. First throws when
        /// the ID is unknown, and the catch turns that into a false result. The cache is cleared
        /// and the webhook fires only after SaveChanges succeeds.
        /// </summary>
        public bool DeleteComment(int id)
        {
            try
            {
                using (var ctx = new MeldeviaContainer())
                {
                    var dbComment = ctx.Comment.First(c => c.CommentID == id);
                    dbComment.DateModified = DateTime.Now;
                    dbComment.Status = CommentStatus.Deleted;
                    dbComment.PreviewMetadata = null;
                    ctx.SaveChanges();

                    // For NBItem targets the cached full item and all of the current user's
                    // NB.Result entries are dropped at once, as well as through the background
                    // clear below.
                    if (dbComment.TargetType == PostType.NBItem)
                    {
                        _cacheManager.Remove("NB.FullItem." + dbComment.TargetID);

                        _cacheManager.RemoveAll("NB.Result." + _principalManager.GetCurrentPrincipal().PrincipalID + ".*");
                    }

                    ClearCommentsTreeCache(dbComment.CommentID);

                    // Invoke is the synchronous call, unlike the InvokeAsync calls in SaveComment.
                    // A failure inside it is caught below and makes the method return false even
                    // though the delete has already been saved.
                    _webHooksInvoker.Invoke(new CommentDeletedEvent
                    {
                        AuthorID = dbComment.AuthorID,
                        CommentID = dbComment.CommentID,
                        DatePosted = dbComment.DatePosted.DateTime,
                        TargetID = dbComment.TargetID,
                        TargetType = dbComment.TargetType
                    });
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error occurred during the 'DeleteComment' operation. Error message: {0}", ex.Message), ex);
                return false;
            }
        }

        /// <summary>
        /// Collects the IDs of every mention addressed to the current login for the given target,
        /// then removes them through DismissMentions. When nothing matches, the list is empty and
        /// DismissMentions removes nothing but still returns true.
        /// </summary>
        public bool DismissSPMentions(string sTargetId)
        {
            var Ids = new List<int>();
            using (var ctx = new MeldeviaContainer())
            {
                Ids.AddRange(from m in ctx.Mentio
                             where (m.PrincipalReceiver.LoginName.Equals(_userInfo.LoginName, StringComparison.CurrentCultureIgnoreCase) && sTargetId == m.TargetID)
                             select m.MentioID);
            }

            return DismissMentions(Ids);
        }

        /// <summary>
        /// Deletes the mentions whose IDs are in the list, in one SaveChanges. IDs with no row are
        /// ignored. Any failure is logged and reported as false.
        /// </summary>
        public bool DismissMentions(IEnumerable<int> Ids)
        {
            try
            {
                using (var ctx = new MeldeviaContainer())
                {
                    ctx.Mentio.RemoveRange(ctx.Mentio.Where(m => Ids.Any(id => id == m.MentioID)));
                    ctx.SaveChanges();
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error occurred during the 'DismissMentions' operation. Error message: {0}", ex.Message), ex);
                return false;
            }
        }

        /// <summary>
        /// Returns full DTOs for the given comment IDs, ordered by CommentID, with likes attached.
        /// When isAdmin is null, admin status comes from the role check with the default
        /// MeldeviaRole value. A failure is logged and the list is returned as it stands, which is
        /// usually empty, so callers can't tell an error from no matches.
        /// </summary>
        public IEnumerable<CommentDto> GetFullComments(IEnumerable<int> commentIds, bool? isAdmin)
        {
            var commentList = new List<CommentDto>();

            if (!isAdmin.HasValue)
            {
                isAdmin = _rightsManager.IsCurrentUserInAnyMeldeviaRole(default(MeldeviaRole));
            }
            try
            {
                using (var ctx = new MeldeviaContainer())
                {
                    // ToList runs the query before Select, so the DTOs, including the per-comment
                    // GetLikes query, are built in memory and not translated to SQL.
                    commentList.AddRange(ctx.Comment.Include("Principal").Where(c => commentIds.Contains(c.CommentID)).OrderBy(c => c.CommentID).ToList().Select(c => new CommentDto
                    {
                        DatePosted = c.DatePosted.DateTime,
                        DateModified = c.DateModified == null ? (DateTime?)null : c.DateModified.Value.DateTime,
                        Content = c.Content,
                        Status = c.Status,
                        Preview = c.Preview,
                        CommentID = c.CommentID,
                        Picture = c.Picture,
                        ExtendedProperties = c.ExtendedProperties,
                        CanEdit = (c.Principal.LoginName == _userInfo.LoginName),
                        CanDelete = (c.Principal.LoginName == _userInfo.LoginName) || isAdmin.Value,
                        PreviewMetadata = c.PreviewMetadata,
                        TargetType = c.TargetType,
                        TargetID = c.TargetID,
                        Author = new PrincipalDto
                        {
                            PrincipalID = c.Principal.PrincipalID,
                            LoginName = c.Principal.LoginName,
                            DisplayName = c.Principal.DisplayName,
                            Type = c.Principal.Type
                        },
                        Likes = GetLikes(c.CommentID.ToString(CultureInfo.InvariantCulture), PostType.Comment)
                    }));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error occurred during the 'GetFullComments' operation. Error message: {0}", ex.Message), ex);
            }

            return commentList;
        }

        /// <summary>
        /// Records that the current user has read a target, using an upsert into SP_Read. An empty
        /// target or an unknown login does nothing, and errors are only logged.
        /// </summary>
        public void MarkSPItemAsRead(string sTargetID)
        {
            if (string.IsNullOrEmpty(sTargetID))
            {
                return;
            }

            try
            {
                // The source rows come only from comments on this target whose TargetType is not
                // 1. A target with no such comments therefore produces no source row, and nothing
                // is written. A match refreshes the timestamp and a miss inserts a new row, both
                // in UTC. HOLDLOCK keeps two concurrent calls from both taking the insert branch.
                const string sql = @"MERGE SP_Read WITH (HOLDLOCK) T
                                USING (SELECT DISTINCT TargetID, @PrincipalID AS [PrincipalID] FROM Comment WHERE TargetType <> 1 AND TargetID = @TargetID) S
                                ON (T.TargetID = S.TargetID AND T.PrincipalID = S.PrincipalID)
                                WHEN MATCHED THEN
	                                UPDATE SET [Timestamp] = GETUTCDATE() 
                                WHEN NOT MATCHED BY TARGET THEN
	                                INSERT (TargetID, PrincipalID, [Timestamp])
	                                VALUES (S.[TargetID], S.[PrincipalID], GETUTCDATE());";

                using (var ctx = new MeldeviaContainer())
                {
                    var me = ctx.Principal.FirstOrDefault(p => p.LoginName.Equals(_userInfo.LoginName));

                    if (me == null)
                    {
                        return;
                    }

                    ctx.Database.ExecuteSqlCommand(sql, new SqlParameter("@PrincipalID", me.PrincipalID), new SqlParameter("@TargetID", sTargetID));
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex.Message, ex);
            }
        }

        /// <summary>
        /// Returns the distinct principals who liked a post, each wrapped in a LikeDto that carries
        /// only the principal. The IDs and timestamps of the like rows are not included. With no
        /// likes the result is an empty list, not null.
        /// </summary>
        public List<LikeDto> GetLikes(string postId, PostType postType)
        {
            List<LikeDto> likes;

            using (var ctx = new MeldeviaContainer())
            {
                likes = ctx.Like
                           .Where(l => l.TargetID == postId && l.TargetType == postType)
                           .Select(l => new LikeDto { Principal = new PrincipalDto { PrincipalID = l.Principal.PrincipalID, LoginName = l.Principal.LoginName, DisplayName = l.Principal.DisplayName, Type = l.Principal.Type } })
                           .Distinct().ToList();
            }

            return likes;
        }

        /// <summary>
        /// Returns every comment on a post in CommentID order, but only the last commentsLimit of
        /// them are fully populated. The earlier ones are stubs that carry only their CommentID, so
        /// a client can count them and load them later. Reading the list also marks the post as
        /// read for the current user through MarkSPItemAsRead.
        /// </summary>
        public IEnumerable<CommentDto> GetLimitedCommentList(string postId, PostType postType, bool? isAdmin, int commentsLimit)
        {
            var commentList = new List<CommentDto>();

            if (!isAdmin.HasValue)
            {
                isAdmin = _rightsManager.IsCurrentUserInAnyMeldeviaRole(default(MeldeviaRole));
            }

            using (var ctx = new MeldeviaContainer())
            {
                var dbComments = ctx.Comment.Include("Principal").Where(c => c.TargetID == postId && c.TargetType == postType)
                    .OrderBy(c => c.CommentID).ToList();

                MarkSPItemAsRead(postId);

                // Worked example: with 5 comments and a limit of 3, iComStart is 2, so comments 1
                // and 2 become ID-only stubs and comments 3 to 5 are mapped in full. With 2
                // comments and a limit of 3, iComStart is 0 and both are mapped in full.
                Int32 iComStart = dbComments.Count() <= commentsLimit ? 0 : (dbComments.Count() - commentsLimit);

                commentList.AddRange(dbComments.Take(iComStart).Select(c => new CommentDto { CommentID = c.CommentID }));

                foreach (var c in dbComments.Skip(iComStart).Take(commentsLimit))
                {
                    commentList.Add(ConvertCommentToDto(c, isAdmin.Value));
                }
            }
            return commentList;
        }

        /// <summary>
        /// Bundles the limited comment list and the post's likes into one anonymous object, for
        /// callers that serialize it as is. A null commentsLimit falls back to 3.
        /// </summary>
        public object GetSocialOverview(string postId, PostType postType, bool? isAdmin, int? commentsLimit)
        {
            if (commentsLimit == null)
                commentsLimit = 3;

            return new { CommentList = GetLimitedCommentList(postId, postType, isAdmin, commentsLimit.Value), LikeList = GetLikes(postId, postType) };
        }

        /// <summary>
        /// Toggles the current user's like on a post. The target ID format is checked first. NBItem
        /// and Comment IDs must parse as int, and CorporateNews IDs must start with digits followed
        /// by a GUID in braces. A bad format throws, and the catch turns that into false.
        /// </summary>
        public bool Like(string postId, PostType postType)
        {
            try
            {
                if (postType == PostType.NBItem)
                {
                    int iPostId;
                    if (!int.TryParse(postId, out iPostId))
                    {
                        throw new Exception("Noticeboard postId, was not in the correct format");
                    }
                }
                if (postType == PostType.CorporateNews && !Regex.IsMatch(postId, @"^[0-9]+\{[0-9A-Fa-f]{8}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{12}\}"))
                {
                    throw new Exception("Corporate news postId, was not in the correct format");
                }
                if (postType == PostType.Comment)
                {
                    int iCommentId;
                    if (!int.TryParse(postId, out iCommentId))
                    {
                        throw new Exception("Comment postId, was not in the correct format");
                    }
                }

                int iPrincipalID = -1;
                // Returns false, without touching the database, when the current login has no
                // principal row, so a like can't be stored for an unknown user.
                using (var ctx = new MeldeviaContainer())
                {
                    var me = ctx.Principal.FirstOrDefault(p => p.LoginName.Equals(_userInfo.LoginName));

                    if (me == null)
                    {
                        return false;
                    }

                    iPrincipalID = me.PrincipalID;

                    DbCommand cmd = ctx.Database.Connection.CreateCommand();
                    cmd.Connection.Open();
                    // One MERGE does the toggle atomically. If this principal already likes the
                    // target the row is deleted, and otherwise it is inserted. HOLDLOCK stops
                    // concurrent toggles from inserting duplicate rows.
                    cmd.CommandText = @"MERGE [Like] WITH (HOLDLOCK) T
                                        USING (SELECT @PrincipalId AS [PrincipalId], @Now AS [Timestamp], @TargetId AS [TargetId], @TargetType AS [TargetType]) S
                                        ON (T.PrincipalId = S.PrincipalId AND T.TargetId=S.TargetId AND T.TargetType = S.TargetType)
                                        WHEN NOT MATCHED BY TARGET THEN
                                            INSERT ([PrincipalId], [Timestamp], [TargetId], [TargetType])
                                            VALUES (S.[PrincipalId], S.[Timestamp], S.[TargetId], S.[TargetType])
                                        WHEN MATCHED THEN DELETE;";
                    cmd.Parameters.Add(new SqlParameter("@PrincipalId", iPrincipalID));
                    cmd.Parameters.Add(new SqlParameter("@Now", DateTime.Now));
                    cmd.Parameters.Add(new SqlParameter("@TargetId", postId));
                    cmd.Parameters.Add(new SqlParameter("@TargetType", postType));
                    cmd.ExecuteNonQuery();
                    cmd.Connection.Close();
                }

                // The like changes the comment trees that show it, so the cached trees for the
                // post's root are cleared.
                ClearCommentsTreeCache(postId, postType);

                // After a toggle, the like row exists only when the call added one. A like
                // therefore sends a push notification and an unlike does not. int.Parse inside the
                // tasks is safe here because the format checks above already parsed these IDs.
                LikeDto like = GetLike(postId, postType, iPrincipalID);
                if (like != null)
                {
                    switch (postType)
                    {
                        case PostType.NBItem:
                            Task.Run(() => Briretro.BLL.IoC.Ioc.Resolve<IPushNotifier>().NotifyItemLiked(int.Parse(postId), like));
                            break;
                        case PostType.Comment:
                            Task.Run(() => Briretro.BLL.IoC.Ioc.Resolve<IPushNotifier>().NotifyCommentLiked(int.Parse(postId), like));
                            break;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error occurred during the 'Like' operation. Error message: {0}", ex.Message), ex);
                return false;
            }
        }

        /// <summary>
        /// Looks up the like of one principal on one target, as a principal-only LikeDto, or
        /// returns null when that principal has no like there.
        /// </summary>
        private LikeDto GetLike(string postId, PostType postType, int iPrincipalID)
        {
            LikeDto like;

            using (var ctx = new MeldeviaContainer())
            {
                like = ctx.Like.Where(l => l.TargetID == postId && l.TargetType == postType && l.PrincipalID == iPrincipalID)
                   .Select(l => new LikeDto { Principal = new PrincipalDto { PrincipalID = l.Principal.PrincipalID, LoginName = l.Principal.LoginName, DisplayName = l.Principal.DisplayName, Type = l.Principal.Type } })
                   .Distinct().ToList().FirstOrDefault();
            }

            return like;
        }

        /// <summary>
        /// Sets the like state explicitly instead of toggling it. The existing like is always
        /// deleted first, and when liked is true a new one is inserted. Calling it twice with the
        /// same value gives the same result. Unlike Like, it does not check the format of the
        /// target ID, and the notification is sent whenever the final state is liked.
        /// </summary>
        public bool SetLikeStatus(string postId, PostType postType, bool liked)
        {
            try
            {
                int iPrincipalID = -1;
                using (var ctx = new MeldeviaContainer())
                {
                    var me = ctx.Principal.FirstOrDefault(p => p.LoginName.Equals(_userInfo.LoginName));

                    if (me == null)
                    {
                        return false;
                    }

                    iPrincipalID = me.PrincipalID;

                    DbCommand cmd = ctx.Database.Connection.CreateCommand();
                    cmd.Connection.Open();
                    // The same command object is reused for the delete and the insert, so the
                    // parameters added here also serve the MERGE below.
                    cmd.CommandText = "DELETE FROM [Like] WHERE PrincipalID = @PrincipalId AND TargetID = @TargetId AND TargetType = @TargetType";
                    cmd.Parameters.Add(new SqlParameter("@PrincipalId", iPrincipalID));
                    cmd.Parameters.Add(new SqlParameter("@Now", DateTime.Now));
                    cmd.Parameters.Add(new SqlParameter("@TargetId", postId));
                    cmd.Parameters.Add(new SqlParameter("@TargetType", postType));
                    cmd.ExecuteNonQuery();

                    if (liked)
                    {
                        // There is no WHEN MATCHED clause, because the delete above has just
                        // removed any matching row. This MERGE only inserts.
                        cmd.CommandText = @"MERGE [Like] WITH (HOLDLOCK) T
                                            USING (SELECT @PrincipalId AS [PrincipalId], @Now AS [Timestamp], @TargetId AS [TargetId], @TargetType AS [TargetType]) S
                                            ON (T.PrincipalId = S.PrincipalId AND T.TargetId=S.TargetId AND T.TargetType = S.TargetType)
                                            WHEN NOT MATCHED BY TARGET THEN
                                                INSERT ([PrincipalId], [Timestamp], [TargetId], [TargetType])
                                                VALUES (S.[PrincipalId], S.[Timestamp], S.[TargetId], S.[TargetType]);";
                        cmd.ExecuteNonQuery();
                    }

                    cmd.Connection.Close();
                }

                ClearCommentsTreeCache(postId, postType);

                LikeDto like = GetLike(postId, postType, iPrincipalID);
                if (like != null)
                {
                    switch (postType)
                    {
                        case PostType.NBItem:
                            Task.Run(() => Briretro.BLL.IoC.Ioc.Resolve<IPushNotifier>().NotifyItemLiked(int.Parse(postId), like));
                            break;
                        case PostType.Comment:
                            Task.Run(() => Briretro.BLL.IoC.Ioc.Resolve<IPushNotifier>().NotifyCommentLiked(int.Parse(postId), like));
                            break;
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error occurred during the 'Like' operation. Error message: {0}", ex.Message), ex);
                return false;
            }
        }

        /// <summary>
        /// Creates or updates a comment and returns the input DTO filled with stored values such as
        /// ID, status, dates, author and preview. It returns null on any failure, including a
        /// target ID in the wrong format. A CommentID of zero or below marks a new comment. That
        /// choice decides whether a push notification is sent and whether the added or updated
        /// webhook event fires.
        /// </summary>
        public CommentDto SaveComment(CommentDto commentDto)
        {
            bool bNewComment = commentDto.CommentID <= 0;
            try
            {
                //double check we have a valid post type
                if (commentDto.TargetType == PostType.NBItem)
                {
                    int iPostId;
                    if (!int.TryParse(commentDto.TargetID, out iPostId))
                    {
                        throw new Exception("Noticeboard postId, was not in the correct format");
                    }
                }
                if (commentDto.TargetType == PostType.CorporateNews && !Regex.IsMatch(commentDto.TargetID, @"^[0-9]+\{[0-9A-Fa-f]{8}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{4}[-][0-9A-Fa-f]{12}\}"))
                {
                    throw new Exception("Corporate news postId, was not in the correct format");
                }
                if (commentDto.TargetType == PostType.Comment)
                {
                    int iCommentId;
                    if (!int.TryParse(commentDto.TargetID, out iCommentId))
                    {
                        throw new Exception("Comment postId, was not in the correct format");
                    }
                }


                using (var ctx = new MeldeviaContainer())
                {
                    var dbComment = new Comment();
                    // A nonzero CommentID is looked up. When no row has that ID, a fresh Comment
                    // is used, and since its CommentID is 0 it is inserted below as a new row.
                    if (commentDto.CommentID != 0)
                    {
                        dbComment = ctx.Comment.SingleOrDefault(i => i.CommentID.Equals(commentDto.CommentID)) ?? new Comment();
                    }
                    // A null content is stored as an empty string, and the URL search below then
                    // finds nothing.
                    if (commentDto.Content == null)
                    {
                        commentDto.Content = string.Empty;
                    }
                    dbComment.TargetID = commentDto.TargetID;
                    dbComment.TargetType = commentDto.TargetType;
                    dbComment.Content = commentDto.Content;
                    dbComment.Picture = commentDto.Picture;
                    dbComment.ExtendedProperties = commentDto.ExtendedProperties;
                    dbComment.Preview = commentDto.Preview;
                    dbComment.PreviewMetadata = commentDto.PreviewMetadata;

                    // The link preview is fetched only when a preview is requested and the caller
                    // sent neither metadata nor a picture. The first URL in the text is resolved,
                    // and the result is stored as indented JSON with lowercase property names.
                    // When the lookup fails, PreviewMetadata stays null and the save still goes
                    // ahead.
                    if (commentDto.Preview == true && commentDto.PreviewMetadata == null && commentDto.Picture == null)
                    {
                        var link = GetFirstUrlFromString(commentDto.Content);

                        if (!string.IsNullOrEmpty(link))
                        {
                            var metadata = GetLinkMetadata(link);

                            if (metadata != null)
                            {
                                var _jsonSettings = new JsonSerializerSettings
                                {
                                    ContractResolver = new LowercaseContractResolver(),
                                };
                                dbComment.PreviewMetadata = JsonConvert.SerializeObject(metadata, Formatting.Indented, _jsonSettings);
                            }
                        }

                    }

                    // New rows take DatePosted from the DTO, start with status New, and get the
                    // current user as author, with a principal created for them if none exists.
                    // Existing rows keep their author and posted date, take DateModified from the
                    // DTO, and change to status Edited.
                    if (dbComment.CommentID == 0)
                    {
                        dbComment.DatePosted = commentDto.DatePosted;
                        dbComment.Status = CommentStatus.New;
                        dbComment.AuthorID = _principalManager.EnsurePrincipal(new PrincipalDto { LoginName = _userInfo.LoginName, DisplayName = _userInfo.DisplayName, Type = PrincipalType.User }).PrincipalID;
                        ctx.Comment.Add(dbComment);
                    }
                    else
                    {
                        dbComment.DateModified = commentDto.DateModified == null ? (DateTimeOffset?)null : commentDto.DateModified.Value;
                        dbComment.Status = CommentStatus.Edited;
                    }
                    ctx.SaveChanges();
                    // The author is read back after SaveChanges so the returned DTO has the stored
                    // principal, and for a new comment the CommentID the database generated.
                    var principal = ctx.Principal.FirstOrDefault(p => dbComment.AuthorID == p.PrincipalID);
                    commentDto.Status = dbComment.Status;
                    commentDto.DateModified = dbComment.DateModified == null ? (DateTime?)null : dbComment.DateModified.Value.DateTime;
                    commentDto.DatePosted = dbComment.DatePosted.DateTime;
                    commentDto.CommentID = dbComment.CommentID;
                    // Both flags are set to true because the caller is treated as the author of
                    // the comment they just saved.
                    commentDto.CanDelete = commentDto.CanEdit = true;
                    commentDto.Preview = dbComment.Preview;
                    commentDto.PreviewMetadata = dbComment.PreviewMetadata;
                    commentDto.Author = new PrincipalDto
                    {
                        PrincipalID = principal.PrincipalID,
                        LoginName = principal.LoginName,
                        DisplayName = principal.DisplayName,
                        Type = principal.Type
                    };
                }

                // NBItem targets drop the cached full item and the caller's NB.Result entries.
                // Only new comments send a push notification. A reply to a comment (target type
                // Comment) likewise notifies the parent comment's followers, but only for new
                // replies.
                if (commentDto.TargetType == PostType.NBItem)
                {
                    int iItemID;
                    if (int.TryParse(commentDto.TargetID, out iItemID))
                    {
                        if (bNewComment)
                        {
                            Task.Run(() => Briretro.BLL.IoC.Ioc.Resolve<IPushNotifier>().NotifyItemCommented(iItemID, commentDto));
                        }

                        _cacheManager.Remove("NB.FullItem." + iItemID);
                        _cacheManager.RemoveAll("NB.Result." + _principalManager.GetCurrentPrincipal().PrincipalID + ".*");
                    }
                }

                if (commentDto.TargetType == PostType.Comment)
                {
                    int iCommentID;
                    if (int.TryParse(commentDto.TargetID, out iCommentID))
                    {
                        if (bNewComment)
                        {
                            Task.Run(() => Briretro.BLL.IoC.Ioc.Resolve<IPushNotifier>().NotifyCommentCommented(iCommentID, commentDto));
                        }
                    }
                }
                // ClearCommentsTreeCache walks from this comment up to its root item, so the
                // cached trees for the whole thread are invalidated, not only this comment's
                // entry.
                ClearCommentsTreeCache(commentDto.CommentID);

                if (bNewComment)
                {
                    _webHooksInvoker.InvokeAsync(new CommentAddedEvent
                    {
                        AuthorID = commentDto.Author.PrincipalID,
                        CommentID = commentDto.CommentID,
                        DatePosted = commentDto.DatePosted,
                        TargetID = commentDto.TargetID,
                        TargetType = commentDto.TargetType
                    });

                }
                else
                {
                    _webHooksInvoker.InvokeAsync(new CommentUpdatedEvent
                    {
                        AuthorID = commentDto.Author.PrincipalID,
                        CommentID = commentDto.CommentID,
                        DatePosted = commentDto.DatePosted,
                        TargetID = commentDto.TargetID,
                        TargetType = commentDto.TargetType
                    });
                }
                return commentDto;
            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error occurred during the 'CreateComment' operation. Error message: {0}", ex.Message), ex);
                return null;
            }
        }

        /// <summary>
        /// Maps an oEmbed JSON response to a LinkMetadataDto. Missing keys become null. A missing
        /// type counts as Link, and other types are parsed case-insensitively against LinkType. An
        /// unknown type value throws ArgumentException, and GetLinkMetadata's catch turns that into
        /// null.
        /// </summary>
        private LinkMetadataDto FillDtoFromMetadata(string metadata)
        {
            var dto = new LinkMetadataDto();
            var meta = (JObject)JsonConvert.DeserializeObject(metadata);

            dto.Url = meta["url"] == null ? null : meta["url"].ToString();
            dto.Title = meta["title"] == null ? null : meta["title"].ToString();
            dto.Description = meta["description"] == null ? null : meta["description"].ToString();
            dto.Author = meta["author_name"] == null ? null : meta["author_name"].ToString();
            dto.AuthorUrl = meta["author_url"] == null ? null : meta["author_url"].ToString();
            dto.Provider = meta["provider_name"] == null ? null : meta["provider_name"].ToString();
            dto.ProviderUrl = meta["provider_url"] == null ? null : meta["provider_url"].ToString();
            dto.ThumbnailUrl = meta["thumbnail_url"] == null ? null : meta["thumbnail_url"].ToString();
            dto.EmbedContent = meta["html"] == null ? null : meta["html"].ToString();
            dto.Type = meta["type"] == null ? LinkType.Link : (LinkType)Enum.Parse(typeof(LinkType), meta["type"].ToString(), true);

            // Photo responses may carry no thumbnail. In that case the photo URL itself is used as
            // the thumbnail.
            if (string.IsNullOrEmpty(dto.ThumbnailUrl) && dto.Type == LinkType.Photo)
            {
                dto.ThumbnailUrl = dto.Url;
            }

            return dto;
        }

        private string GetFirstUrlFromString(string content)
        {
            Regex linkParser = new Regex(@"(www[^ \s]+|http[^ \s]+)([\s]|$)", RegexOptions.IgnoreCase);
            var links = linkParser.Matches(content);

            if (links.Count == 0)
                return null;

            return links[0].Value;
        }

        /// <summary>
        /// Fetches preview metadata for a link from the configured oEmbed service. It returns null
        /// and logs when the key is empty, when the config element is missing (the resulting
        /// exception is caught), or when the download or parse fails. A missing preview never fails
        /// the comment save.
        /// </summary>
        private LinkMetadataDto GetLinkMetadata(string link)
        {
            try
            {
                XElement settingsXml = _configurationManager.GetMeldeviaConfiguration(true);
                XElement linkPreviewKeyElement = settingsXml.XPathSelectElement("/Config/Noticeboard/LinkPreviewKey");
                string sKey = linkPreviewKeyElement.Value;

                if (string.IsNullOrEmpty(sKey))
                {
                    _logger.Error(string.Format("Error occurred during the 'GetLinkMetadata' operation. Error message: {0}", "api.embed.ly key is missing"), new KeyNotFoundException("api.embed.ly key is missing"));
                    return null;
                }

                string sData;
                // The base URL comes from the LinkPreviewBaseUrl app setting, with the built-in
                // default when it is absent, and any trailing slash is removed. The result is
                // "base/1/oembed?url=...&maxwidth=500&key=...", with the trimmed link escaped as a
                // query value.
                string urlEmbedly = string.Format("{2}/1/oembed?url={0}&maxwidth=500&key={1}", Uri.EscapeDataString(link.Trim()), sKey, (Ioc.Resolve<IAppSettingsManager>().GetAppSetting("LinkPreviewBaseUrl") ?? "http://api.embed.ly").TrimEnd('/'));

                using (var client = new WebClient())
                {
                    sData = client.DownloadString(urlEmbedly);
                }

                return FillDtoFromMetadata(sData);

            }
            catch (Exception ex)
            {
                _logger.Error(string.Format("Error occurred during the 'GetLinkMetadata' operation. Error message: {0}", ex.Message), ex);
                return null;
            }
        }

        /// <summary>
        /// Reads the two paging sizes for a post type from the XML config. The root element depends
        /// on the type: NBItem and Comment share Noticeboard, and unlisted types use their enum
        /// name. For NBItem, for example, the first path is
        /// "/Config/Noticeboard/SocialFeature/CommentsLimit". Missing elements keep the defaults of
        /// 3 visible and 10 per "view previous" page.
        /// </summary>
        private CommentsLimit GetCommentLimit(PostType targetType)
        {
            CommentsLimit oLimit = new CommentsLimit();
            try
            {
                string sRoot = "Noticeboard";
                switch (targetType)
                {
                    case PostType.NBItem:
                    case PostType.Comment:
                        sRoot = "Noticeboard";
                        break;
                    case PostType.ContentPage:
                        sRoot = "ContentPage";
                        break;
                    case PostType.CorporateNews:
                        sRoot = "CorporateNews";
                        break;
                    case PostType.ManualPage:
                        sRoot = "Manual";
                        break;
                    default:
                        sRoot = targetType.ToString();
                        break;
                }
                string sCommentsLimitKey = "/Config/" + sRoot + "/SocialFeature/CommentsLimit";
                string sViewPrevCommentsLimitKey = "/Config/" + sRoot + "/SocialFeature/ViewPrevCommentsLimit";

                int iCommentsLimit = 3;
                XElement commentsLimitElement = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement(sCommentsLimitKey);
                // When the element is present but not a number, TryParse writes 0 into the
                // variable, so the limit becomes 0 and the default is not kept.
                if (commentsLimitElement != null)
                    int.TryParse(commentsLimitElement.Value, out iCommentsLimit);

                oLimit.InitiallyVisibleCommentsLimit = iCommentsLimit;

                iCommentsLimit = 10;
                var viewPrevCommentsLimitElement = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement(sViewPrevCommentsLimitKey);
                if (viewPrevCommentsLimitElement != null)
                    int.TryParse(viewPrevCommentsLimitElement.Value, out iCommentsLimit);

                oLimit.ViewPreviousCommentsLimit = iCommentsLimit;
            }
            catch (Exception ex)
            {
                throw ex;
            }

            return oLimit;
        }

        /// <summary>
        /// Decides whether a principal administers the notice board. The Administrators setting
        /// holds a comma-separated list of principal IDs. The principal qualifies if its own ID is
        /// in the list, if one of its groups is, or, failing both, if the current user has the
        /// global modules admin role. The answer is cached per principal ID under
        /// "IsUserNoticeboardAdmin_{id}".
        /// </summary>
        private bool IsUserNoticeboardAdmin(int currentPrincipalId)
        {
            return _cacheManager.ExecuteCached<bool>(() =>
            {
                //get users in the admin group
                var settingsXml = _configurationManager.GetMeldeviaConfiguration(true);
                var adminGroups = settingsXml.XPathSelectElement("/Config/Noticeboard/Administrators");
                if (adminGroups != null)
                {
                    //convert to int list
                    var adminIds = adminGroups.Value.Split(',').Select(x => { int.TryParse(x, out var o); return o; }).ToList();
                    //check if current user is an admin
                    if (adminIds.Contains(currentPrincipalId))
                        return true;

                    var userGroupIds = _principalManager.GetUserGroups(currentPrincipalId).Select(x => x.PrincipalID).ToList();
                    //check if user is in an admin group
                    foreach (var adminId in adminIds)
                    {
                        if (userGroupIds.Contains(adminId))
                            return true;
                    }
                }

                return _rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.Modules_Global_Admin);
            }, CacheDuration.Long, CacheDuration.Short, $"IsUserNoticeboardAdmin_{currentPrincipalId}");
        }

        /// <summary>
        /// Entry point for the threaded comment view. It picks the admin rule for the target type
        /// and the page sizes, then returns a cached tree. An empty targetId means the root item
        /// itself, and a null level counts as 0. A nonzero targetLastCommentId asks for older
        /// comments than that ID.
        /// </summary>
        public GetCommentsTreeResult GetCommentsTree(string rootItemId, string targetId = null, PostType targetType = PostType.NBItem, int allowedlevel = 1,
            int targetLastCommentId = 0, int? level = 0)
        {

            int currentPrincipalId = _principalManager.GetCurrentPrincipal().PrincipalID;
            var limit = GetCommentLimit(targetType);
            if (string.IsNullOrEmpty(targetId))
                targetId = rootItemId;
            if (!level.HasValue)
                level = 0;
            bool isAdmin = false;
            // NBItem and Comment targets use the notice board admin list. ManualPage, ContentPage
            // and Kanban use any admin role. CorporateNews and other types never grant admin
            // delete rights.
            switch (targetType)
            {
                case PostType.NBItem:
                case PostType.Comment:
                    isAdmin = IsUserNoticeboardAdmin(currentPrincipalId);
                    break;
                case PostType.ManualPage:
                case PostType.ContentPage:
                case PostType.Kanban:
                    isAdmin = _rightsManager.IsCurrentUserInAnyMeldeviaRole(default(MeldeviaRole));
                    break;
                case PostType.CorporateNews:
                default:
                    isAdmin = false;
                    break;
            }

            // The key starts with the root ID and the lowercased type, the same leading part that
            // ClearCommentsTreeCache removes. It ends with the principal, because CanEdit,
            // CanDelete and IsLiked differ from one user to the next.
            var cacheKey = $"CommentsTreeResult_{rootItemId}_{targetType.ToString().ToLower()}_{targetId}_{targetLastCommentId}_{currentPrincipalId}";
            return _cacheManager.ExecuteCached<GetCommentsTreeResult>(() =>
            {
                var result = GetCommentsTreeResult(targetId, targetType, currentPrincipalId, isAdmin, allowedlevel, targetLastCommentId, level, limit);
                result.TargetType = targetType;
                return result;
            }, CacheDuration.Long, CacheDuration.Short, cacheKey);
        }

        /// <summary>
        /// Builds one level of the tree and recurses into replies. Each level reports the total
        /// number of comments on its target, and the page it returns holds the newest comments,
        /// ordered by DatePosted descending. Every comment on the page then gets its own like query
        /// and, while below allowedlevel, a recursive call of its own, so the number of queries
        /// grows with page size and depth.
        /// </summary>
        private GetCommentsTreeResult GetCommentsTreeResult(string targetId, PostType targetType, int currentPrincipalId, bool isAdmin, int allowedlevel,
            int targetLastCommentId = 0, int? level = 0, CommentsLimit limit = null)
        {
            if (limit == null)
                limit = new CommentsLimit() { InitiallyVisibleCommentsLimit = 3, ViewPreviousCommentsLimit = 10 };
            int takeNo = 0;
            // A cursor of 0 means the first page. The filter then becomes CommentID <
            // int.MaxValue, which lets every comment through, and InitiallyVisibleCommentsLimit is
            // used. For example, a cursor of 57 with the default limits returns up to 10 comments
            // whose IDs are below 57.
            if (targetLastCommentId == 0)
            {
                targetLastCommentId = int.MaxValue;
                takeNo = limit.InitiallyVisibleCommentsLimit;
            }
            else
            {
                takeNo = limit.ViewPreviousCommentsLimit;
            }
            GetCommentsTreeResult result = new GetCommentsTreeResult();
            using (var ctx = new MeldeviaContainer())
            {
                var totalComments = ctx.Comment.Count(x => x.TargetID == targetId && x.TargetType == targetType);

                result.TargetId = targetId;
                result.TargetTotalComments = totalComments;
                int itemId = 0;
                int.TryParse(targetId, out itemId);
                // IsRead is true only when the target ID parses to a positive int and an NB_Read
                // row exists for that item and this principal. Non-numeric targets are always
                // reported as unread.
                result.IsRead = itemId > 0 && ctx.NB_Read.Any(x => x.ItemID == itemId && x.PrincipalID == currentPrincipalId);
                var resultList = (from c in ctx.Comment where c.TargetID == targetId && c.TargetType == targetType && c.CommentID < targetLastCommentId orderby c.DatePosted descending select c).Take(takeNo);

                result.Comments = new List<CommentDto>();
                foreach (var c in resultList)
                {
                    var cmnt = new CommentDto()
                    {
                        CommentID = c.CommentID,
                        Content = c.Content,
                        Author = new PrincipalDto(c.Principal),
                        Status = c.Status,
                        TargetID = c.TargetID,
                        TargetType = c.TargetType
                    };
                    cmnt.CanDelete = (c.AuthorID == currentPrincipalId) || isAdmin;
                    cmnt.CanEdit = c.AuthorID == currentPrincipalId;
                    cmnt.DatePosted = c.DatePosted.DateTime;
                    if (c.DateModified.HasValue)
                        cmnt.DateModified = c.DateModified.Value.DateTime;
                    cmnt.Picture = c.Picture;
                    cmnt.ExtendedProperties = c.ExtendedProperties;
                    cmnt.Preview = c.Preview;
                    cmnt.PreviewMetadata = c.PreviewMetadata;
                    cmnt.Level = level.Value;
                    cmnt.Likes = (from l in ctx.Like
                        where l.TargetID == cmnt.CommentID.ToString() && l.TargetType == PostType.Comment
                        select new LikeDto()
                        {
                            LikeID = l.LikeID,
                            TargetID = l.TargetID,
                            TargetType = l.TargetType,
                            Timestamp = l.Timestamp,
                            Principal = new PrincipalDto()
                            {
                                PrincipalID = l.PrincipalID,
                                DisplayName = l.Principal.DisplayName,
                                Email = l.Principal.Email,
                                GroupId = l.Principal.GroupId,
                                LoginName = l.Principal.LoginName,
                                Type = l.Principal.Type
                            }
                        }).ToList();
                    // A comment counts as liked only when exactly one of its likes belongs to the
                    // current principal.
                    cmnt.IsLiked = cmnt.Likes.Count(x => x.Principal.PrincipalID == currentPrincipalId) == 1;
                    // Replies are fetched only while the level is below allowedlevel. With the
                    // default allowedlevel of 1, top-level comments (level 0) get their first page
                    // of replies at level 1, and those replies get no children, with a count of 0.
                    if (cmnt.Level < allowedlevel)
                    {
                        var res = GetCommentsTreeResult(c.CommentID.ToString(), PostType.Comment, currentPrincipalId, isAdmin, allowedlevel, 0, level.Value + 1, limit);
                        cmnt.ChildCommentsCount = res.TargetTotalComments;
                        cmnt.Comments = res.Comments;
                    }
                    else
                    {
                        cmnt.ChildCommentsCount = 0;
                        cmnt.Comments = new List<CommentDto>();
                    }
                    result.Comments.Add(cmnt);
                }
            }
            return result;
        }


        /// <summary>
        /// Follows a comment's chain of parents up to the item it belongs to, and returns that
        /// item's ID and type. A numeric ID with no comment row is treated as an NBItem ID. A
        /// non-numeric ID is returned unchanged, with its type taken from any comment that targets
        /// it, or ContentPage when no comment does.
        /// </summary>
        private string GetRootItemId(string commentId, out PostType targetType)
        {
            using (var ctx = new MeldeviaContainer())
            {
                int cmntId = 0;
                if (int.TryParse(commentId, out cmntId))
                {
                    var cmnt = ctx.Comment.FirstOrDefault(c => c.CommentID == cmntId);
                    if (cmnt == null)
                    {
                        targetType = PostType.NBItem;
                        return commentId;
                    }
                    else if (cmnt.TargetType == PostType.Comment)
                        return GetRootItemId(cmnt.TargetID, out targetType);
                    else
                    {
                        targetType = cmnt.TargetType;
                        return cmnt.TargetID;
                    }
                }
                else
                {
                    var cmnt = ctx.Comment.FirstOrDefault(c => c.TargetID == commentId);
                    if (cmnt != null)
                    {
                        targetType = cmnt.TargetType;
                        return commentId;
                    }
                    targetType = PostType.ContentPage;
                    return commentId;
                }
            }
        }

        /// <summary>
        /// Invalidates the cached trees for the thread a comment or post belongs to. For NBItem
        /// roots it also drops the cached full item and the caller's NB.Result entries. The root
        /// lookup and the removals run in a queued background work item, so the caller does not
        /// wait for them. The principal ID is read before queuing, so the work uses the caller's
        /// ID.
        /// </summary>
        private void ClearCommentsTreeCache(string commentId, PostType postType = PostType.Comment)
        {
            int userId = _principalManager.GetCurrentPrincipal().PrincipalID;
            Utilities.Utilities.QueueBackgroundWorkItem(ct =>
            {
                var targetType = postType;
                var rootId = postType == PostType.Comment ? GetRootItemId(commentId, out targetType) : commentId;
                // The pattern is the leading part of the keys GetCommentsTree builds, so every
                // target, cursor and principal variant cached under this root is covered.
                _cacheManager.RemoveAll($"CommentsTreeResult_{rootId}_{targetType.ToString().ToLower()}");
                if (targetType == PostType.NBItem)
                {
                    _cacheManager.Remove($"NB.FullItem.{rootId}");
                    _cacheManager.RemoveAll($"NB.Result.{userId}.*");
                }
            });
        }

        /// <summary>
        /// Convenience overload for a numeric comment ID. It treats the ID as a Comment and walks
        /// up to the root.
        /// </summary>
        private void ClearCommentsTreeCache(int commentId)
        {
            ClearCommentsTreeCache(commentId.ToString());
        }
        #endregion

        /// <summary>
        /// Page sizes for comment trees: how many comments show at first, and how many each "view
        /// previous" request loads. GetCommentLimit fills them from config, and
        /// GetCommentsTreeResult falls back to 3 and 10.
        /// </summary>
        private class CommentsLimit
        {
            public int InitiallyVisibleCommentsLimit { get; set; }
            public int ViewPreviousCommentsLimit { get; set; }
        }
    }
}
