using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A user who deselected a channel suggested to them in a set.
    public class NB_SuggestedDeny
    {
        /// <summary>
        /// Column names differ from NB_Suggested: NB_ChannelSetID and NB_ChannelId here,
        /// ChannelSetID and ChannelID there.
        /// </summary>
        [Key, Column(Order = 0)]
        public int NB_ChannelSetID { get; set; }
        [Key, Column(Order = 1)]
        public int NB_ChannelId { get; set; }
        [Key, Column(Order = 2)]
        public int PrincipalID { get; set; }
    }
}
