/*
 * A page's primary and secondary responsible users, and whether to show them.
 */
using Briretro.BLL.Objects;

namespace Manual.Models
{
    public class Pageresponsible
    {
        public MeldeviaUser PrimaryMeldeviaUser { get; set; }
        public MeldeviaUser SecondaryMeldeviaUser { get; set; }
        public bool ShowPageresponsible { get; set; }
    }
}
