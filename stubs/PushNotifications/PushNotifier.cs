// Stand-in for the push notification service (Azure Notification Hubs, Microsoft.Azure.NotificationHubs): records each notification in memory and as a log line, see README.md
using System.Collections.Concurrent;
using System.Collections.Generic;
using Briretro.BLL.Objects.Social;

namespace Briretro.BLL.Managers
{
    public class PushNotifier : IPushNotifier
    {
        private static readonly ConcurrentQueue<Notification> SentQueue = new ConcurrentQueue<Notification>();
        private readonly ILogger _logger;

        public PushNotifier(ILogger logger)
        {
            _logger = logger;
        }

        // Every notification sent since the program started, oldest first.
        public static IReadOnlyCollection<Notification> Sent => SentQueue.ToArray();

        public void NotifyItemMention(int itemId, MentioDto mentio) => Send("ItemMention", itemId, mentio.Sender?.LoginName, mentio.Receiver?.LoginName);

        public void NotifyItemLiked(int itemId, LikeDto like) => Send("ItemLiked", itemId, like.Principal?.LoginName, null);

        public void NotifyCommentLiked(int commentId, LikeDto like) => Send("CommentLiked", commentId, like.Principal?.LoginName, null);

        public void NotifyItemCommented(int itemId, CommentDto comment) => Send("ItemCommented", itemId, comment.Author?.LoginName, null);

        public void NotifyCommentCommented(int commentId, CommentDto comment) => Send("CommentCommented", commentId, comment.Author?.LoginName, null);

        /// <summary>
        /// Nothing reaches any device here: each notification is only added to the static in-memory
        /// queue and written as a log line.
        /// </summary>
        private void Send(string kind, int targetId, string from, string to)
        {
            SentQueue.Enqueue(new Notification { Kind = kind, TargetId = targetId, From = from, To = to });
            _logger.Info($"Push notification {kind} on {targetId} from {from}" + (to == null ? string.Empty : " to " + to), null, "PushNotifier");
        }

        public class Notification
        {
            public string Kind { get; set; }
            public int TargetId { get; set; }
            public string From { get; set; }
            public string To { get; set; }
        }
    }
}
