using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // The rights of a principal (a user, a group or Everybody) on a channel: RightsLevel 1 = read, 2 = write.
    public class NB_ChannelRights
    {
        /// <summary>
        /// One row per channel and principal, so a principal has one level per channel.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ChannelID { get; set; }
        [Key, Column(Order = 1)]
        public int PrincipalID { get; set; }
        public int RightsLevel { get; set; }
        public bool CanOnlyEditItsOwn { get; set; }
    }
}
