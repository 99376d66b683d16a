/*
 * A principal's membership in one site role, with when and by whom it was added; the pair of site
 * role and principal is the key, so a principal is in a role at most once.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    [Table("BA_SiteRolePrincipals")]
    public class BA_SiteRolePrincipal
    {
        [Key, Column(Order = 0), ForeignKey("SiteRole")]
        public int BA_SiteRoleId { get; set; }
        public virtual BA_SiteRole SiteRole { get; set; }

        [Key, Column(Order = 1)]
        public int BA_PrincipalPrincipalId { get; set; }
        public DateTime Created { get; set; }

        [Column("CreatedBy_PrincipalId")]
        public int CreatedByPrincipalId { get; set; }
    }
}
