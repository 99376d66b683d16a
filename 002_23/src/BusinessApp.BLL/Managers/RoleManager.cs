/*
 * Answers the current user's rights and maintains the roles of site types. Every rights check
 * starts from CurrentPrincipalIds: the user, their groups and the default principal. A right given
 * to a group or to the default principal therefore counts for each member. Instance admin is
 * granted by a Meldevia role or by an administrator row of the instance. Site rights come from the
 * flags of roles the user holds on that site, or from instance admin. Role changes are saved
 * first; when the owner or member flags change, the Office 365 sync then runs over the type's
 * sites.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Features;
using BusinessApp.AppService.V2.DomainLogic.Principal;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    // Who may do what in an instance, and the roles of its site types.
    public class RoleManager : IRoleManager
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IPrincipalManager _principalManager;
        private readonly IBusinessAppPrincipalManager _businessAppPrincipalManager;
        private readonly IRightsManager _rightsManager;
        private readonly SyncRoleUpdatesToOffice365Group _syncRoleUpdates;

        public RoleManager(IBusinessAppUnitOfWork uow, IPrincipalManager principalManager, IBusinessAppPrincipalManager businessAppPrincipalManager, IRightsManager rightsManager,
            SyncRoleUpdatesToOffice365Group syncRoleUpdates)
        {
            _uow = uow;
            _principalManager = principalManager;
            _businessAppPrincipalManager = businessAppPrincipalManager;
            _rightsManager = rightsManager;
            _syncRoleUpdates = syncRoleUpdates;
        }

        // The current user's principal, the groups it is in and the default principal (everybody); none without a user.
        public List<int> CurrentPrincipalIds()
        {
            var current = _principalManager.GetCurrentPrincipal();
            if (current == null)
            {
                // No user means no ids, so only the Meldevia roles can still grant instance admin.
                return new List<int>();
            }

            // Example: user 12 in groups 40 and 41 with default principal D gives [12, D, 40, 41];
            // Distinct drops repeats.
            return new[] { current.PrincipalID, _principalManager.DefaultPrincipalId }
                .Concat(_principalManager.GetUserGroups(current.PrincipalID).Select(g => g.PrincipalID)).Distinct().ToList();
        }

        public bool IsCurrentUserInstanceAdmin(int instanceId)
        {
            // These roles make the user admin of every instance without a database lookup.
            if (_rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.Admin, MeldeviaRole.Admin_Global_Admin, MeldeviaRole.InstanceAdministrator))
            {
                return true;
            }

            var ids = CurrentPrincipalIds();
            // An admin row for the user, for one of their groups or for the default principal
            // counts.
            return _uow.GetRepository<BA_InstancePrincipal>().Query().Any(a => a.BA_InstanceId == instanceId && ids.Contains(a.PrincipalId));
        }

        public void EnsureCurrentUserIsInstanceAdmin(int instanceId)
        {
            if (!IsCurrentUserInstanceAdmin(instanceId))
            {
                throw new UnauthorizedAccessException("Only an administrator of instance " + instanceId + " may do this.");
            }
        }

        public bool CanCurrentUserCreateSites(int instanceId)
        {
            var instance = _uow.GetRepository<BA_Instance>().Query().FirstOrDefault(i => i.Id == instanceId);
            // A missing or archived instance lets no one create sites, admins included.
            if (instance == null || instance.IsArchived)
            {
                return false;
            }

            var ids = CurrentPrincipalIds();
            // Site creator rows are checked before the admin check.
            return instance.SiteCreators.Any(c => ids.Contains(c.PrincipalId)) || IsCurrentUserInstanceAdmin(instanceId);
        }

        public bool CanCurrentUserEditRolesOnSite(Guid sharePointSiteId)
        {
            return IsAllowedOnSite(sharePointSiteId, r => r.CanEditRoles);
        }

        public bool CanCurrentUserEditMetadataOnSite(Guid sharePointSiteId)
        {
            return IsAllowedOnSite(sharePointSiteId, r => r.CanEditMetadata);
        }

        private bool IsAllowedOnSite(Guid sharePointSiteId, Func<BA_Role, bool> grants)
        {
            // An unknown SharePoint web id is not allowed.
            var site = _uow.GetRepository<BA_Site>().Query(s => s.SiteType).FirstOrDefault(s => s.SharePointWebId == sharePointSiteId);
            if (site == null)
            {
                return false;
            }

            var ids = CurrentPrincipalIds();
            // A grant counts only for roles held on this site. Instance admins of the site's
            // instance are allowed on every site.
            return site.SiteRoles.Any(sr => grants(sr.Role) && sr.SiteRolePrincipals.Any(p => ids.Contains(p.BA_PrincipalPrincipalId)))
                || IsCurrentUserInstanceAdmin(site.SiteType.InstanceId);
        }

        public IEnumerable<BA_Role> GetRolesOnInstance(int instanceId)
        {
            return _uow.GetRepository<BA_Role>().Query().Where(r => r.SiteType.InstanceId == instanceId)
                .OrderBy(r => r.SiteTypeId).ThenBy(r => r.SortOrder).ToList();
        }

        public IEnumerable<BA_Role> GetRoles(int siteTypeId)
        {
            // Sort order ties fall back to RepositoryConfigRoleId; default principals are loaded
            // for the caller.
            return _uow.GetRepository<BA_Role>().Query(r => r.DefaultPrincipals).Where(r => r.SiteTypeId == siteTypeId)
                .OrderBy(r => r.SortOrder).ThenBy(r => r.RepositoryConfigRoleId).ToList();
        }

        public BA_Role AddOrUpdateRole(int siteTypeId, RoleDto roleDto, IEnumerable<PrincipalDto> defaultPrincipals)
        {
            var siteType = _uow.GetRepository<BA_SiteType>().Query().FirstOrDefault(s => s.Id == siteTypeId);
            if (siteType == null)
            {
                throw new ArgumentException("SiteType not found with id: " + siteTypeId);
            }

            EnsureCurrentUserIsInstanceAdmin(siteType.InstanceId);
            // roleDto.Id is the RepositoryConfigRoleId. Above 0 it updates that role, and GetRole
            // throws if the role belongs to another type; otherwise a new role is added.
            var role = roleDto.Id > 0 ? GetRole(siteTypeId, roleDto.Id) : new BA_Role { SiteTypeId = siteTypeId };
            if (roleDto.Id < 1)
            {
                _uow.GetRepository<BA_Role>().Add(role);
            }

            // Read before the flags are overwritten; a new role never counts as changed.
            bool modernFlagsChanged = roleDto.Id > 0
                && (role.IsModernSiteOwners != roleDto.IsModernSiteOwners || role.IsModernSiteMembers != roleDto.IsModernSiteMembers);
            role.Name = roleDto.Name;
            // InternalName falls back to Name. An empty SharePointGroup is stored as null, which
            // the group code reads as no group.
            role.InternalName = string.IsNullOrEmpty(roleDto.InternalName) ? roleDto.Name : roleDto.InternalName;
            role.Description = roleDto.Description;
            role.SortOrder = roleDto.SortOrder;
            role.SharePointGroup = string.IsNullOrEmpty(roleDto.SharePointGroup) ? null : roleDto.SharePointGroup;
            role.IsModernSiteOwners = roleDto.IsModernSiteOwners;
            role.IsModernSiteMembers = roleDto.IsModernSiteMembers;
            role.CanEditMetadata = roleDto.CanEditMetadata;
            role.CanEditRoles = roleDto.CanEditRoles;
            role.CanAddToOwnRole = roleDto.CanAddToOwnRole;
            role.CanRemoveFromOwnRole = roleDto.CanRemoveFromOwnRole;

            // Default principals are replaced by the given set, and null removes them all.
            // Example: stored {5, 6} and given {6, 7}, so 5 is deleted and 7 is added.
            var principalIds = (defaultPrincipals ?? Enumerable.Empty<PrincipalDto>())
                .Select(p => _businessAppPrincipalManager.EnsurePrincipal(p).PrincipalID).Distinct().ToList();
            // ToList copies the rows before they are deleted.
            foreach (var removed in role.DefaultPrincipals.Where(p => !principalIds.Contains(p.PrincipalId)).ToList())
            {
                _uow.GetRepository<BA_RoleDefaultPrincipals>().Delete(removed);
            }

            foreach (var added in principalIds.Where(id => role.DefaultPrincipals.All(p => p.PrincipalId != id)))
            {
                role.DefaultPrincipals.Add(new BA_RoleDefaultPrincipals { PrincipalId = added });
            }

            // Saved before the Office 365 sync is started, so the role change is stored whatever
            // the sync does.
            _uow.SaveChanges();
            if (modernFlagsChanged)
            {
                // The Office 365 groups of the type's sites follow the role's new owner/member flags.
                var sites = _uow.GetRepository<BA_Site>().Query().Where(s => s.SiteTypeId == siteTypeId && s.O365GroupId != null).ToList();
                SiteManager.Run(() => _syncRoleUpdates.SyncAsync(role, sites));
            }

            return role;
        }

        public void DeleteRole(int siteTypeId, int roleId)
        {
            // GetRole checks the role's type before the rights check on its instance.
            var role = GetRole(siteTypeId, roleId);
            EnsureCurrentUserIsInstanceAdmin(role.SiteType.InstanceId);
            // Deletes every membership and site role row of the role; no SharePoint or Office 365
            // group is called here.
            var siteRoles = _uow.GetRepository<BA_SiteRole>().Query(sr => sr.SiteRolePrincipals).Where(sr => sr.RoleRepositoryConfigRoleId == roleId).ToList();
            foreach (var siteRole in siteRoles)
            {
                siteRole.SiteRolePrincipals.ToList().ForEach(_uow.GetRepository<BA_SiteRolePrincipal>().Delete);
                _uow.GetRepository<BA_SiteRole>().Delete(siteRole);
            }

            // Dependents are deleted first, and everything is saved in one SaveChanges.
            role.DefaultPrincipals.ToList().ForEach(_uow.GetRepository<BA_RoleDefaultPrincipals>().Delete);
            _uow.GetRepository<BA_Role>().Delete(role);
            _uow.SaveChanges();
        }

        private BA_Role GetRole(int siteTypeId, int roleId)
        {
            // Looked up by RepositoryConfigRoleId and then compared with the type, so missing
            // roles and wrong-type roles raise the same error.
            var role = _uow.GetRepository<BA_Role>().Query(r => r.DefaultPrincipals).FirstOrDefault(r => r.RepositoryConfigRoleId == roleId);
            if (role == null || role.SiteTypeId != siteTypeId)
            {
                throw new ArgumentException("Role " + roleId + " not found on site type " + siteTypeId);
            }

            return role;
        }
    }
}
