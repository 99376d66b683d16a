using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A principal (user, group or Everybody) for whom a channel of a set is always selected.
    public class NB_Mandatory
    {
        /// <summary>
        /// Keyed by set, channel and principal: one row per principal per channel of a set.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ChannelSetID { get; set; }
        [Key, Column(Order = 1)]
        public int ChannelID { get; set; }
        [Key, Column(Order = 2)]
        public int PrincipalID { get; set; }
    }
}
