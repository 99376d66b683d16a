using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A place that shows personal links, with what its users may do there.
    public class PL_View
    {
        /// <summary>
        /// The database does not generate this id, so assign it before adding a view.
        /// </summary>
        [Key, DatabaseGenerated(DatabaseGeneratedOption.None)]
        public Guid ViewID { get; set; }
        public bool AllowPersonalLinks { get; set; }
        public bool AllowUserSortPredefLinks { get; set; }
        public bool AllowUserDeletePredefLinks { get; set; }
    }
}
