/*
 * Contract for the current user's rights checks, on an instance or on a site given by its
 * SharePoint id. It also covers reading, adding, updating and deleting the roles of a site type,
 * including their default principals.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Objects;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    public interface IRoleManager
    {
        List<int> CurrentPrincipalIds();
        bool IsCurrentUserInstanceAdmin(int instanceId);
        void EnsureCurrentUserIsInstanceAdmin(int instanceId);
        bool CanCurrentUserCreateSites(int instanceId);
        bool CanCurrentUserEditRolesOnSite(Guid sharePointSiteId);
        bool CanCurrentUserEditMetadataOnSite(Guid sharePointSiteId);
        IEnumerable<BA_Role> GetRolesOnInstance(int instanceId);
        IEnumerable<BA_Role> GetRoles(int siteTypeId);
        BA_Role AddOrUpdateRole(int siteTypeId, RoleDto role, IEnumerable<PrincipalDto> defaultPrincipals);
        void DeleteRole(int siteTypeId, int roleId);
    }
}
