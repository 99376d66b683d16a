using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A channel of a channel set; a limited channel is seen only by its mandatory and suggested principals.
    public class NB_ChannelSet_Channel
    {
        /// <summary>
        /// Keyed by set and channel, so a channel appears at most once per set.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ChannelSetID { get; set; }
        [Key, Column(Order = 1)]
        public int ChannelID { get; set; }
        public bool IsLimited { get; set; }
    }
}
