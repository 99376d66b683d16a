/*
 * A role definition in the result, listed in SitesResult.Roles, which each site's
 * RoleReferenceResult points to by id.
 */
namespace BusinessApp.BLL.Queries.Sites
{
    public class RoleResult
    {
        /// <summary>
        /// Copies the role's settings only; the hide flags and the role's principals are not
        /// carried over, as principals belong in each site's RoleReferenceResult instead.
        /// </summary>
        public RoleResult(SiteRoleQueryItem role)
        {
            Id = role.Id;
            Name = role.Name;
            InternalName = role.InternalName;
            AllowedPrincipalTypes = role.AllowedPrincipalTypes;
            AllowMultiple = role.AllowMultiple;
            SortOrder = role.SortOrder;
            CanAddToOwnRole = role.CanAddToOwnRole;
            CanRemoveFromOwnRole = role.CanRemoveFromOwnRole;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string InternalName { get; set; }
        public string AllowedPrincipalTypes { get; set; }
        public bool AllowMultiple { get; set; }
        public int SortOrder { get; set; }
        public bool CanAddToOwnRole { get; set; }
        public bool CanRemoveFromOwnRole { get; set; }
    }
}
