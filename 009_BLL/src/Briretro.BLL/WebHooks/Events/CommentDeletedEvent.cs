/*
 * Carries the ids, author, posting time and target (TargetID read with TargetType) of a comment
 * that was deleted.
 */
using System;
using Briretro.BLL.Events;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.WebHooks.Events
{
    public class CommentDeletedEvent : IWebHook
    {
        public int AuthorID { get; set; }
        public int CommentID { get; set; }
        public DateTime DatePosted { get; set; }
        public string TargetID { get; set; }
        public PostType TargetType { get; set; }
    }
}
