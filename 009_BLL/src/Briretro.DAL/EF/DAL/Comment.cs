/*
 * A comment row with its author (AuthorID, loaded as Principal), its target (TargetID read with
 * TargetType), its content, picture, preview data and status.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    public class Comment
    {
        public int CommentID { get; set; }
        public int AuthorID { get; set; }
        public string TargetID { get; set; }
        public PostType TargetType { get; set; }
        public string Content { get; set; }
        public string Picture { get; set; }
        public string ExtendedProperties { get; set; }
        public bool? Preview { get; set; }
        public string PreviewMetadata { get; set; }
        public CommentStatus Status { get; set; }
        public DateTimeOffset DatePosted { get; set; }
        public DateTimeOffset? DateModified { get; set; }

        /// <summary>
        /// Points at the Principal whose PrincipalID equals AuthorID. The property is virtual, so
        /// EF can load it lazily.
        /// </summary>
        [ForeignKey(nameof(AuthorID))]
        public virtual Principal Principal { get; set; }
    }
}
