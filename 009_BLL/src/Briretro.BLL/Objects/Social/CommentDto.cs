/*
 * A comment as sent to clients: content, optional picture and link preview, the target post,
 * status, edit, delete and like flags, its likes and its author. Level, ChildCommentsCount and
 * Comments place it in a nested reply tree, since Comments holds further CommentDto objects.
 */
using System;
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Objects.Social
{
    public class CommentDto
    {
        public int CommentID { get; set; }
        public DateTime DatePosted { get; set; }
        public DateTime? DateModified { get; set; }
        public string Content { get; set; }
        public string Picture { get; set; }
        public string ExtendedProperties { get; set; }
        public bool? Preview { get; set; }
        public string PreviewMetadata { get; set; }
        public string TargetID { get; set; }
        public PostType TargetType { get; set; }
        public CommentStatus Status { get; set; }
        public bool CanEdit { get; set; }
        public bool CanDelete { get; set; }
        public bool IsLiked { get; set; }
        public List<LikeDto> Likes { get; set; }
        public PrincipalDto Author { get; set; }
        public int Level { get; set; }
        public int ChildCommentsCount { get; set; }
        public List<CommentDto> Comments { get; set; }
    }
}
