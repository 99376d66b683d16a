/*
 * Lists a site's roles and whether the current user may edit them.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects.SiteRoles
{
    public class SiteRoleResponse
    {
        public IEnumerable<SiteRoleDto> SiteRoles { get; set; }
        public bool CurrentUserCanEditRoles { get; set; }
    }
}
