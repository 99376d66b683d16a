/*
 * A named link category. The PL_Link collection starts as an empty list, so links can be added
 * before EF loads it.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    public class PL_Category
    {
        [Key]
        public int CategoryID { get; set; }
        public string Name { get; set; }
        public bool IsSystemCategory { get; set; }
        public virtual ICollection<PL_Link> PL_Link { get; set; } = new List<PL_Link>();
    }
}
