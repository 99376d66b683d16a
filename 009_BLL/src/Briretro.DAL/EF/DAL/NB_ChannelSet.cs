using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    // A named selection of channels that noticeboard views (and the V1 API) show.
    public class NB_ChannelSet
    {
        /// <summary>
        /// Channels belong to a set through NB_ChannelSet_Channel rows keyed by this id.
        /// </summary>
        [Key]
        public int ChannelSetID { get; set; }
        public string Name { get; set; }
    }
}
