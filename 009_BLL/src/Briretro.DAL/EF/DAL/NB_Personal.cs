using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A channel of a set that a user selected.
    public class NB_Personal
    {
        /// <summary>
        /// Keyed like NB_Mandatory and NB_Suggested: set, channel, then principal.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ChannelSetID { get; set; }
        [Key, Column(Order = 1)]
        public int ChannelID { get; set; }
        [Key, Column(Order = 2)]
        public int PrincipalID { get; set; }
    }
}
