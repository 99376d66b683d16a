/*
 * Adds a principal to a role on a site and mirrors that in SharePoint and Office 365. AddAsync
 * checks that the role belongs to the site's site type and obtains the principal through
 * EnsurePrincipal. It creates the site role on the first membership, adds the membership row and
 * saves. Only after saving does it call the SharePoint group update and the Office 365 sync.
 * Command carries the principal fields and the ApplyToWeb switch.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Features;
using BusinessApp.AppService.V2.DomainLogic.Principal;
using BusinessApp.BLL.Managers;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.Features.Sites
{
    // Adds a principal to a role of a site, to the role's SharePoint group of the site (ApplyToWeb) and to its Office 365 group.
    public class SiteRolesPrincipalsPost : ISiteRolesPrincipalsPost
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IBusinessAppPrincipalManager _businessAppPrincipalManager;
        private readonly IPrincipalManager _principalManager;
        private readonly ISharePointSiteManager _sharePointSiteManager;
        private readonly SyncRolesPrincipalPostToOffice365Group _syncToOffice365Group;

        public SiteRolesPrincipalsPost(IBusinessAppUnitOfWork uow, IBusinessAppPrincipalManager businessAppPrincipalManager, IPrincipalManager principalManager,
            ISharePointSiteManager sharePointSiteManager, SyncRolesPrincipalPostToOffice365Group syncToOffice365Group)
        {
            _uow = uow;
            _businessAppPrincipalManager = businessAppPrincipalManager;
            _principalManager = principalManager;
            _sharePointSiteManager = sharePointSiteManager;
            _syncToOffice365Group = syncToOffice365Group;
        }

        public async Task AddAsync(int siteId, int roleId, Command command)
        {
            var site = _uow.GetRepository<BA_Site>().Query(s => s.SiteType).FirstOrDefault(s => s.Id == siteId);
            var role = _uow.GetRepository<BA_Role>().Query().FirstOrDefault(r => r.RepositoryConfigRoleId == roleId);
            // A missing site, a missing role and a role of another site type all give the same
            // ArgumentException.
            if (site == null || role == null || role.SiteTypeId != site.SiteTypeId)
            {
                throw new ArgumentException("Role " + roleId + " not found on site " + siteId);
            }

            var principal = _businessAppPrincipalManager.EnsurePrincipal(new PrincipalDto
            {
                PrincipalID = command.PrincipalId, LoginName = command.LoginName, Type = command.Type, GroupId = command.GroupId
            });
            // The site role row is created only when the first principal is added to that role on
            // the site.
            var siteRole = site.SiteRoles.FirstOrDefault(sr => sr.RoleRepositoryConfigRoleId == roleId);
            if (siteRole == null)
            {
                siteRole = new BA_SiteRole { Site = site, Role = role };
                _uow.GetRepository<BA_SiteRole>().Add(siteRole);
            }

            // An existing membership returns before saving or syncing, so a repeated post makes no
            // SharePoint or Office 365 calls.
            if (siteRole.SiteRolePrincipals.Any(p => p.BA_PrincipalPrincipalId == principal.PrincipalID))
            {
                return;
            }

            siteRole.SiteRolePrincipals.Add(new BA_SiteRolePrincipal
            {
                BA_PrincipalPrincipalId = principal.PrincipalID, Created = DateTime.Now,
                CreatedByPrincipalId = _principalManager.GetCurrentPrincipal()?.PrincipalID ?? principal.PrincipalID
            });
            // Saved before the outside calls, so a failing SharePoint or Office 365 call leaves
            // the membership stored.
            _uow.SaveChanges();
            if (command.ApplyToWeb && site.Url != null && role.SharePointGroup != null)
            {
                _sharePointSiteManager.AddToGroup(site.Url, role.SharePointGroup, principal.LoginName);
            }

            // Runs whether or not ApplyToWeb is set. Only owner and member roles of sites with an
            // Office 365 group are synced.
            if (site.O365GroupId != null && (role.IsModernSiteOwners || role.IsModernSiteMembers))
            {
                await _syncToOffice365Group.SyncAsync(siteRole, principal);
            }
        }

        /// <summary>
        /// ApplyToWeb defaults to true, so a caller that omits it gets the SharePoint group update.
        /// </summary>
        public class Command
        {
            public int PrincipalId { get; set; }
            public string LoginName { get; set; }
            public PrincipalType Type { get; set; }
            public Guid? GroupId { get; set; }
            public bool ApplyToWeb { get; set; } = true;
        }
    }
}
