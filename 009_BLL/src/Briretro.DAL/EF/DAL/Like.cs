/*
 * A principal's like of a target (TargetID read with TargetType). LikeID is the key by EF
 * convention.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    public class Like
    {
        public int LikeID { get; set; }
        public int PrincipalID { get; set; }
        public string TargetID { get; set; }
        public PostType TargetType { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Points at the Principal whose PrincipalID equals this row's PrincipalID.
        /// </summary>
        [ForeignKey(nameof(PrincipalID))]
        public virtual Principal Principal { get; set; }
    }
}
