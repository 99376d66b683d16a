using System.Collections.Generic;

namespace BusinessApp.BLL.Queries.Sites
{
    // A role of a site (RoleResult by Id) with its principals.
    public class RoleReferenceResult
    {
        public RoleReferenceResult(SiteRoleQueryItem role)
        {
            Id = role.Id;
        }

        public int Id { get; set; }
        public List<RolePrincipalReferenceResult> RolePrincipals { get; set; } = new List<RolePrincipalReferenceResult>();
    }
}
