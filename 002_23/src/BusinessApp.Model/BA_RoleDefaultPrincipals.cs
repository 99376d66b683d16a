using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    // A principal a new site gets in a role (BA_Role.DefaultPrincipals).
    public class BA_RoleDefaultPrincipals
    {
        [Key, Column("BA_Role_RepositoryConfigRoleId", Order = 0)]
        public int BA_RoleRepositoryConfigRoleId { get; set; }

        [Key, Column("DefaultPrincipals_PrincipalId", Order = 1)]
        public int PrincipalId { get; set; }
    }
}
