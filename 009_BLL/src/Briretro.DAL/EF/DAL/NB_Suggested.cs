using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A principal (user, group or Everybody) for whom a channel of a set is selected until a user deselects it (NB_SuggestedDeny).
    public class NB_Suggested
    {
        /// <summary>
        /// Keyed as NB_Mandatory; NB_SuggestedDeny rows match it by set, channel and user.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ChannelSetID { get; set; }
        [Key, Column(Order = 1)]
        public int ChannelID { get; set; }
        [Key, Column(Order = 2)]
        public int PrincipalID { get; set; }
    }
}
