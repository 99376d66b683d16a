/*
 * A join row that places a link in a user category. [Table] gives the plural table name because
 * pluralizing is turned off.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    [Table("PL_LinkUserCategories")]
    public class PL_LinkUserCategory
    {
        [Key, Column(Order = 0)]
        public int LinkID { get; set; }
        [Key, Column(Order = 1)]
        public int UserCategoryId { get; set; }
    }
}
