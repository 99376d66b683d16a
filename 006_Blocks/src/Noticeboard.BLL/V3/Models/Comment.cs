/*
 * A comment as returned to clients. Replies and likes come as pages carrying total counts, and the
 * flags tell what the current user did or may do.
 */
using System;
using Newtonsoft.Json.Linq;

namespace Noticeboard.BLL.V3.Models
{
    public class Comment
    {
        public int Id { get; set; }
        public string Content { get; set; }
        /// <summary>
        /// Replies nest as comments, each page with its own total count.
        /// </summary>
        public PartialCollection<Comment> Replies { get; set; }
        public DateTimeOffset Posted { get; set; }
        public DateTimeOffset? Modified { get; set; }
        public string Picture { get; set; }
        public JObject ExtendedProperties { get; set; }
        public string Status { get; set; }
        public bool LikedByCurrentUser { get; set; }
        public User Author { get; set; }
        public PartialCollection<Like> Likes { get; set; }
        public bool CurrentUserCanEdit { get; set; }
        public bool CurrentUserCanDelete { get; set; }
    }
}
