using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    // A noticeboard channel; channel 1 is the root. A channel takes its parent's rights unless BreakRightsInherit.
    public class NB_Channel
    {
        [Key]
        public int ChannelID { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Null when the channel has no parent, so no rights are taken from one.
        /// </summary>
        public int? ParentChannelID { get; set; }
        public bool BreakRightsInherit { get; set; }
        public bool CanContainItems { get; set; }
    }
}
