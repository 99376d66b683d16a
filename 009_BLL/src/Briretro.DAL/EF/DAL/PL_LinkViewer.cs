using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // The audience of a link: one row per principal.
    [Table("PL_LinkViewers")]
    public class PL_LinkViewer
    {
        [Key, Column(Order = 0)]
        public int LinkID { get; set; }
        [Key, Column(Order = 1)]
        public int PrincipalID { get; set; }
        /// <summary>
        /// Bound to PrincipalID by EF's naming convention, with no ForeignKey attribute.
        /// </summary>
        public virtual Principal Principal { get; set; }
    }
}
