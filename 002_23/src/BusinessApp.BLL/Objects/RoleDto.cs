/*
 * Describes a role with its SharePoint group, its modern site owner and member flags, what its
 * members may do with metadata and roles, and its default principals.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace BusinessApp.BLL.Objects
{
    public class RoleDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string InternalName { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }
        public string SharePointGroup { get; set; }
        public bool IsModernSiteOwners { get; set; }
        public bool IsModernSiteMembers { get; set; }
        public bool CanEditMetadata { get; set; }
        public bool CanEditRoles { get; set; }
        public bool CanAddToOwnRole { get; set; }
        public bool CanRemoveFromOwnRole { get; set; }
        /// <summary>
        /// Starts as an empty list, so principals can be added without creating the list first.
        /// </summary>
        public List<PrincipalDto> DefaultPrincipals { get; set; } = new List<PrincipalDto>();
    }
}
