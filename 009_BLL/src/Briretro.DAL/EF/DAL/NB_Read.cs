/*
 * Records that a principal has read an item. The key is the pair, so each principal's read is
 * stored once per item.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    public class NB_Read
    {
        [Key, Column(Order = 0)]
        public int ItemID { get; set; }
        [Key, Column(Order = 1)]
        public int PrincipalID { get; set; }
    }
}
