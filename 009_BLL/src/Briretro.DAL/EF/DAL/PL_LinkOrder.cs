using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // The link ids of one category of a view in the order one principal (or "Everybody", the admin's order) sees them.
    public class PL_LinkOrder
    {
        [Key, Column(Order = 0)]
        public int PrincipalID { get; set; }
        /// <summary>
        /// Required by PL_UserCategory.PL_LinkOrder: each order belongs to one user category
        /// through this id.
        /// </summary>
        [Key, Column(Order = 1)]
        public int UserCategoryId { get; set; }
        [Key, Column(Order = 2)]
        public Guid ViewID { get; set; }
        public string Order { get; set; }
    }
}
