using System;
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    // One user's read of a handbook page: Email holds the user's login, PageVersion the major version read.
    public class Manual
    {
        [Key]
        public int ManualId { get; set; }
        public string PageId { get; set; }
        public string Email { get; set; }
        /// <summary>
        /// Text, so ordered as stored "10" comes before "9".
        /// </summary>
        public string PageVersion { get; set; }
        public string PageFinder { get; set; }
        public DateTime TimeStamp { get; set; }
    }
}
