/*
 * Id is the key by EF convention, and ViewId ties the category to a view. PL_LinkOrder holds its
 * per-principal orders, required through UserCategoryId.
 */
using System;
using System.Collections.Generic;

namespace Briretro.DAL.EF.DAL
{
    // A category of links in one view.
    public class PL_UserCategory
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public Guid ViewId { get; set; }
        public virtual ICollection<PL_LinkOrder> PL_LinkOrder { get; set; } = new List<PL_LinkOrder>();
    }
}
