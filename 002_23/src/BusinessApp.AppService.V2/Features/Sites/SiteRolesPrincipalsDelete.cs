/*
 * Takes one principal out of one role on one site and mirrors that in SharePoint and Office 365.
 * The short DeleteAsync always passes applyToWeb true to the long one. The long one loads the site
 * role with its site, role and principals, deletes the membership row and saves. Only then does it
 * ask the database whether another role of the site still puts the principal into the same
 * SharePoint group. The Office 365 sync runs last and does not depend on applyToWeb.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Features;
using BusinessApp.BLL.Managers;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.Features.Sites
{
    // Removes a principal from a role of a site, then from the role's SharePoint group of the site (unless another
    // role of the site fills that group with it) and from its Office 365 group.
    public class SiteRolesPrincipalsDelete : ISiteRolesPrincipalsDelete
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IPrincipalManager _principalManager;
        private readonly ISharePointSiteManager _sharePointSiteManager;
        private readonly SyncRolesPrincipalDeleteToOffice365Group _syncToOffice365Group;

        public SiteRolesPrincipalsDelete(IBusinessAppUnitOfWork uow, IPrincipalManager principalManager, ISharePointSiteManager sharePointSiteManager,
            SyncRolesPrincipalDeleteToOffice365Group syncToOffice365Group)
        {
            _uow = uow;
            _principalManager = principalManager;
            _sharePointSiteManager = sharePointSiteManager;
            _syncToOffice365Group = syncToOffice365Group;
        }

        public Task DeleteAsync(int siteId, int roleId, int principalId)
        {
            return DeleteAsync(siteId, roleId, principalId, true);
        }

        public async Task DeleteAsync(int siteId, int roleId, int principalId, bool applyToWeb)
        {
            // roleId is matched against RepositoryConfigRoleId, the id that RoleDto.Id carries,
            // not the key of the role row.
            var siteRole = _uow.GetRepository<BA_SiteRole>().Query(sr => sr.Site, sr => sr.Role, sr => sr.SiteRolePrincipals)
                .FirstOrDefault(sr => sr.SiteId == siteId && sr.RoleRepositoryConfigRoleId == roleId);
            var row = siteRole?.SiteRolePrincipals.FirstOrDefault(p => p.BA_PrincipalPrincipalId == principalId);
            // With no site role or no membership nothing happens, so a second delete of the same
            // membership does nothing.
            if (row == null)
            {
                return;
            }

            // Deleted and saved first: the group syncs below look for the principal's other roles in the database.
            _uow.GetRepository<BA_SiteRolePrincipal>().Delete(row);
            _uow.SaveChanges();
            var principal = _principalManager.GetPrincipalById(principalId);
            var group = siteRole.Role.SharePointGroup;
            var site = siteRole.Site;
            // Example: Editors and Authors both use the group Members. Removing the principal from
            // Editors while Authors still holds it leaves the SharePoint membership in place.
            if (applyToWeb && site.Url != null && group != null && principal != null
                && !_uow.GetRepository<BA_SiteRole>().Query().Any(sr => sr.SiteId == siteId && sr.Role.SharePointGroup == group
                    && sr.SiteRolePrincipals.Any(p => p.BA_PrincipalPrincipalId == principalId)))
            {
                _sharePointSiteManager.RemoveFromGroup(site.Url, group, principal.LoginName);
            }

            if (site.O365GroupId != null && principal != null && (siteRole.Role.IsModernSiteOwners || siteRole.Role.IsModernSiteMembers))
            {
                await _syncToOffice365Group.SyncAsync(siteRole, principal);
            }
        }
    }
}
