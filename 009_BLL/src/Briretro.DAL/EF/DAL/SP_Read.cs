using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A commented page (target other than a noticeboard item) read by a principal.
    public class SP_Read
    {
        /// <summary>
        /// One row per page and principal, so Timestamp holds a single read time.
        /// </summary>
        [Key, Column(Order = 0)]
        public string TargetID { get; set; }

        [Key, Column(Order = 1)]
        public int PrincipalID { get; set; }

        public DateTime Timestamp { get; set; }
    }
}
