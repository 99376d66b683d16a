using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A noticeboard view (a web part or an app on a device) showing the channels of a channel set; Settings is JSON.
    public class NB_View
    {
        /// <summary>
        /// The database does not generate this id, so a new view needs its Guid before it is added.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid ViewID { get; set; }
        public string Name { get; set; }
        public string DeviceIdentifier { get; set; }
        public int ChannelSetID { get; set; }
        public string Settings { get; set; }
        public int CreatedByID { get; set; }
        public DateTime Created { get; set; }
    }
}
