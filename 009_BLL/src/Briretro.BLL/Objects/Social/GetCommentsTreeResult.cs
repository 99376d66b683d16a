/*
 * The comments of one target post with its type and id, a total comment count and a read flag.
 */
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Objects.Social
{
    public class GetCommentsTreeResult
    {
        public PostType TargetType { get; set; }
        public string TargetId { get; set; }
        public int TargetTotalComments { get; set; }
        public bool IsRead { get; set; }
        public List<CommentDto> Comments { get; set; }
    }
}
