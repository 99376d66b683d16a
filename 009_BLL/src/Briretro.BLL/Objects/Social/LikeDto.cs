/*
 * One like: its id, the liked post's type and id, when it was given and by whom.
 */
using System;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Objects.Social
{
    public class LikeDto
    {
        public int LikeID { get; set; }
        public string TargetID { get; set; }
        public PostType TargetType { get; set; }
        public DateTime Timestamp { get; set; }
        public PrincipalDto Principal { get; set; }
    }
}
