/*
 * A link with its display settings (colors, icon, image, round shape, new window) and a Type
 * saying which kind it is. PrincipalID names its owner. It joins views through PL_ViewLink and
 * viewers through PL_LinkViewer rows, and records removals per view in PL_ViewLinkDenied.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    public class PL_Link
    {
        [Key]
        public int LinkID { get; set; }
        /// <summary>
        /// Nullable, so a link need not belong to a PL_Category.
        /// </summary>
        public int? CategoryID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public string ImageUrl { get; set; }
        public bool OpenInNewWindow { get; set; }
        public int PrincipalID { get; set; }
        public PersonalLinkType Type { get; set; }
        public string BackgroundColor { get; set; }
        public string FontColor { get; set; }
        public string IconName { get; set; }
        public bool IsRound { get; set; }
        public bool UseIcon { get; set; }
        public bool IsSystemLink { get; set; }
        public virtual ICollection<PL_LinkViewer> PL_LinkViewer { get; set; } = new List<PL_LinkViewer>();
        /// <summary>
        /// This many-to-many is mapped to PL_ViewLink in OnPersonalLinksCreating. It has no
        /// collection on the PL_View side.
        /// </summary>
        public virtual ICollection<PL_View> PL_View { get; set; } = new List<PL_View>();
        /// <summary>
        /// All three collections start empty, so a new link can be filled before it is saved.
        /// </summary>
        public virtual ICollection<PL_ViewLinkDenied> PL_ViewLinkDenied { get; set; } = new List<PL_ViewLinkDenied>();
    }
}
