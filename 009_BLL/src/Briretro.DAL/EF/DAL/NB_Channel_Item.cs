/*
 * A join row that puts a noticeboard item into a channel. The pair of ids is the key.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    public class NB_Channel_Item
    {
        [Key, Column(Order = 0)]
        public int NB_Channel_ChannelID { get; set; }
        [Key, Column(Order = 1)]
        public int NB_Item_ItemID { get; set; }
    }
}
