/*
 * A mention from a sender to a receiver on a target (TargetID read with TargetType), with its
 * time.
 */
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    public class Mentio
    {
        public int MentioID { get; set; }
        public int SenderID { get; set; }
        public int ReceiverID { get; set; }
        public string TargetID { get; set; }
        public PostType TargetType { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Only the receiver has a navigation property. SenderID stays a plain id, and no Principal
        /// is loaded for it.
        /// </summary>
        [ForeignKey(nameof(ReceiverID))]
        public virtual Principal PrincipalReceiver { get; set; }
    }
}
