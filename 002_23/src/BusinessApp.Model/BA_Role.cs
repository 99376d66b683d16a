using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace BusinessApp.Model
{
    public class BA_Role
    {
        [Key]
        public int RepositoryConfigRoleId { get; set; }

        [Column("SiteType_Id")]
        public int SiteTypeId { get; set; }
        public virtual BA_SiteType SiteType { get; set; }
        public string Name { get; set; }
        public string InternalName { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }

        // The SharePoint group of the site the role's principals join: "Owners", "Members", "Visitors" or none.
        public string SharePointGroup { get; set; }
        public bool IsModernSiteOwners { get; set; }
        public bool IsModernSiteMembers { get; set; }
        public bool CanEditMetadata { get; set; }
        public bool CanEditRoles { get; set; }

        // Whether a holder of the role may add others to it, or remove those they added (course sign-up of colleagues).
        public bool CanAddToOwnRole { get; set; }
        public bool CanRemoveFromOwnRole { get; set; }
        public virtual ICollection<BA_RoleDefaultPrincipals> DefaultPrincipals { get; set; } = new List<BA_RoleDefaultPrincipals>();
    }
}
