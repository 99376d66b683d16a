/*
 * Save builds the site and its role memberships in memory, saves them, then writes metadata
 * through SiteManager.SetValue and saves again, so metadata is stored after the site and roles.
 * Both saves go through the injected unit of work, which this class never disposes.
 */
using System;
using System.Linq;
using Briretro.BLL.Managers;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Objects.Requests;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.BLL.SiteCreation
{
    // Records a requested site: its roles with their default principals and its metadata. The requester joins the roles
    // that fill the site's SharePoint Owners group, or else those of Office 365 group owners.
    public class SiteCreationWorker : ISiteCreationWorker
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IPrincipalManager _principalManager;

        public SiteCreationWorker(IBusinessAppUnitOfWork uow, IPrincipalManager principalManager)
        {
            _uow = uow;
            _principalManager = principalManager;
        }

        public BA_Site Save(NewSiteRequest request)
        {
            // May be null; then the site has no creator and memberships are recorded as created by
            // DefaultPrincipalId.
            var requester = _principalManager.GetCurrentPrincipal();
            var site = new BA_Site
            {
                SiteTypeId = request.SiteTypeId, Name = request.SiteName.Trim(), Status = SiteStatus.Requested, Created = DateTime.Now,
                CreatedByPrincipalId = requester?.PrincipalID
            };
            var createdBy = requester?.PrincipalID ?? _principalManager.DefaultPrincipalId;
            // The include loads each role's default principals in the same query.
            var roles = _uow.GetRepository<BA_Role>().Query(r => r.DefaultPrincipals).Where(r => r.SiteTypeId == request.SiteTypeId).ToList();
            var ownerRoles = roles.Where(r => string.Equals(r.SharePointGroup, "Owners", StringComparison.OrdinalIgnoreCase)).ToList();
            // Example: roles mapped to Owners, to Members and one flagged IsModernSiteOwners give
            // the requester only the Owners role; with no Owners role, the flagged one.
            ownerRoles = ownerRoles.Any() ? ownerRoles : roles.Where(r => r.IsModernSiteOwners).ToList();
            foreach (var role in roles)
            {
                var principalIds = role.DefaultPrincipals.Select(p => p.PrincipalId).ToList();
                // Contains compares by reference, which holds because ownerRoles is built from the
                // same objects as roles.
                if (requester != null && ownerRoles.Contains(role))
                {
                    principalIds.Add(requester.PrincipalID);
                }

                var siteRole = new BA_SiteRole { Site = site, RoleRepositoryConfigRoleId = role.RepositoryConfigRoleId };
                // Distinct prevents a duplicate key when the requester is also a default principal
                // of the role.
                foreach (var id in principalIds.Distinct())
                {
                    // Adds a missing BA_Principal so the membership's principal exists when saved.
                    EnsureBusinessAppPrincipal(id);
                    siteRole.SiteRolePrincipals.Add(new BA_SiteRolePrincipal { BA_PrincipalPrincipalId = id, Created = DateTime.Now, CreatedByPrincipalId = createdBy });
                }

                // The site role links to the site through its Site navigation, so both are
                // inserted by the same SaveChanges.
                _uow.GetRepository<BA_SiteRole>().Add(siteRole);
            }

            _uow.GetRepository<BA_Site>().Add(site);
            _uow.SaveChanges();
            // A null Metadata list means no values to set.
            foreach (var value in request.Metadata ?? Enumerable.Empty<Objects.MetadataDto>())
            {
                SiteManager.SetValue(_uow, site, value.MetadataDefinition, value.Value);
            }

            _uow.SaveChanges();
            return site;
        }

        /// <summary>
        /// Inserts a bare BA_Principal with the given id, which is not database-generated, when
        /// GetByKey finds none.
        /// </summary>
        private void EnsureBusinessAppPrincipal(int principalId)
        {
            var principals = _uow.GetRepository<BA_Principal>();
            if (principals.GetByKey(principalId) == null)
            {
                principals.Add(new BA_Principal { PrincipalId = principalId });
            }
        }
    }
}
