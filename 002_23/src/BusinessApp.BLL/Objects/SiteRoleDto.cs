/*
 * Describes one role on a site with its permission flags and the principals in it.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects
{
    public class SiteRoleDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string InternalName { get; set; }
        public bool CanEditMetadata { get; set; }
        public bool CanEditRoles { get; set; }
        public bool CanAddToOwnRole { get; set; }
        public bool CanRemoveFromOwnRole { get; set; }
        public bool IsModernSiteOwners { get; set; }
        public bool IsModernSiteMembers { get; set; }
        /// <summary>
        /// Starts as an empty list, so principals can be added without creating the list first.
        /// </summary>
        public List<SiteRolePrincipalDto> Principals { get; set; } = new List<SiteRolePrincipalDto>();
    }
}
