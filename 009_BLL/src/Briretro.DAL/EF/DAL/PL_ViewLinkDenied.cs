using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A predefined link a principal has removed from a view.
    public class PL_ViewLinkDenied
    {
        /// <summary>
        /// Keyed per principal, link and view, so a removal in one view leaves the others
        /// unchanged.
        /// </summary>
        [Key, Column(Order = 0)]
        public int PrincipalID { get; set; }
        [Key, Column(Order = 1)]
        public int LinkID { get; set; }
        [Key, Column(Order = 2)]
        public Guid ViewID { get; set; }
    }
}
