/*
 * Links a site to a role by the role's RepositoryConfigRoleId key.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    // A role on one site: the principals in it.
    public class BA_SiteRole
    {
        public int Id { get; set; }

        [Column("Site_Id")]
        public int SiteId { get; set; }
        /// <summary>
        /// SiteCreationWorker sets Site rather than SiteId, so the id is filled in when both are
        /// saved together.
        /// </summary>
        public virtual BA_Site Site { get; set; }

        [Column("Role_RepositoryConfigRoleId")]
        public int RoleRepositoryConfigRoleId { get; set; }
        public virtual BA_Role Role { get; set; }
        public virtual ICollection<BA_SiteRolePrincipal> SiteRolePrincipals { get; set; } = new List<BA_SiteRolePrincipal>();
    }
}
