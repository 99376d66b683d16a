using Briretro.BLL.Objects.Social;

namespace Briretro.BLL.Managers
{
    // Push notifications to the users of a noticeboard item or comment.
    public interface IPushNotifier
    {
        /// <summary>
        /// Item methods take a noticeboard item id and comment methods a comment id, each with what
        /// triggered the notice.
        /// </summary>
        void NotifyItemMention(int itemId, MentioDto mentio);
        void NotifyItemLiked(int itemId, LikeDto like);
        void NotifyCommentLiked(int commentId, LikeDto like);
        void NotifyItemCommented(int itemId, CommentDto comment);
        void NotifyCommentCommented(int commentId, CommentDto comment);
    }
}
