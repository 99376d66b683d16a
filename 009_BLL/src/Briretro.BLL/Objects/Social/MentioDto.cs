/*
 * One mention: who mentioned whom, and the post type and id it appears in.
 */
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Objects.Social
{
    public class MentioDto
    {
        public PrincipalDto Sender { get; set; }
        public PrincipalDto Receiver { get; set; }
        public PostType TargetType { get; set; }
        public string TargetID { get; set; }
    }
}
