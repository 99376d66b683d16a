/*
 * Reads and changes the database records of sites through the unit of work: visibility lists,
 * deletion, role principals and metadata values. Sites are found by their SharePoint web id
 * through GetSiteById, which throws when none matches, so most public methods fail the same way
 * for an unknown site. Site lists are cached per instance, status and login, and the instance's
 * cache is cleared after a delete. Adding and removing role principals is handed to the
 * SiteRolesPrincipals features, whose async work Run waits for synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AutoMapper;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.AppService.V2.Features.Sites;
using BusinessApp.BLL.Objects;
using BusinessApp.BLL.Util;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    // The sites of an instance: who sees them, their roles' principals and their metadata values.
    public class SiteManager : ISiteManager
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IRoleManager _roleManager;
        private readonly IPrincipalManager _principalManager;
        private readonly ICacheManager _cacheManager;
        private readonly IUserInfo _userInfo;
        private readonly ISiteRolesPrincipalsPost _siteRolesPrincipalsPost;
        private readonly SiteRolesPrincipalsDelete _siteRolesPrincipalsDelete;

        public SiteManager(IBusinessAppUnitOfWork uow, IRoleManager roleManager, IPrincipalManager principalManager, ICacheManager cacheManager,
            IUserInfo userInfo, ISiteRolesPrincipalsPost siteRolesPrincipalsPost, SiteRolesPrincipalsDelete siteRolesPrincipalsDelete)
        {
            _uow = uow;
            _roleManager = roleManager;
            _principalManager = principalManager;
            _cacheManager = cacheManager;
            _userInfo = userInfo;
            _siteRolesPrincipalsPost = siteRolesPrincipalsPost;
            _siteRolesPrincipalsDelete = siteRolesPrincipalsDelete;
        }

        // Instance administrators see every site; others the sites where they, a group of theirs or everybody has a role.
        public IEnumerable<SiteDto> GetWhereUserHasAccess(int instanceId, SiteStatus status)
        {
            // The cache is keyed by ClearSiteCache.Key, instance, status and login name, so each
            // user gets their own list for the short duration.
            return _cacheManager.ExecuteCached(() =>
            {
                var sites = _uow.GetRepository<BA_Site>().Query().Where(s => s.SiteType.InstanceId == instanceId && s.Status == status);
                // The filter stays part of the query, so it runs in the database before ordering
                // and mapping.
                if (!_roleManager.IsCurrentUserInstanceAdmin(instanceId))
                {
                    var ids = _roleManager.CurrentPrincipalIds();
                    sites = sites.Where(s => s.SiteRoles.Any(sr => sr.SiteRolePrincipals.Any(p => ids.Contains(p.BA_PrincipalPrincipalId))));
                }

                // Sorting happens before ToList, so the mapped list is ordered by site name.
                return Mapper.Map<List<SiteDto>>(sites.OrderBy(s => s.Name).ToList());
            }, CacheDuration.Short, ClearSiteCache.Key, instanceId, (int)status, _userInfo.LoginName);
        }

        public BA_Site GetSiteById(Guid sharePointSiteId)
        {
            var site = _uow.GetRepository<BA_Site>().Query(s => s.SiteType).FirstOrDefault(s => s.SharePointWebId == sharePointSiteId);
            if (site == null)
            {
                throw new ArgumentException("Site not found with SharePoint web id: " + sharePointSiteId);
            }

            return site;
        }

        public void DeleteByUrl(string url)
        {
            // A null URL becomes empty; the trailing slash is trimmed so "x/" finds a site stored
            // as "x".
            var trimmed = (url ?? "").TrimEnd('/');
            var sites = _uow.GetRepository<BA_Site>().Query().Where(s => s.Url == trimmed).Select(s => new { s.Id, s.SiteType.InstanceId }).ToList();
            // Every admin check runs before the first delete, so a check that throws stops the
            // call before any site is removed.
            sites.ForEach(s => _roleManager.EnsureCurrentUserIsInstanceAdmin(s.InstanceId));
            sites.ForEach(s => Delete(s.Id));
        }

        // Deletes the site's record (its roles' principals and metadata values with it), not the SharePoint site.
        public void Delete(int siteId)
        {
            // First throws when no site has the id.
            var site = _uow.GetRepository<BA_Site>().Query(s => s.SiteType, s => s.SiteRoles).First(s => s.Id == siteId);
            var instanceId = site.SiteType.InstanceId;
            // ToList copies each collection before rows are deleted from it, so the loops do not
            // enumerate a collection that changes.
            foreach (var siteRole in site.SiteRoles.ToList())
            {
                siteRole.SiteRolePrincipals.ToList().ForEach(_uow.GetRepository<BA_SiteRolePrincipal>().Delete);
                _uow.GetRepository<BA_SiteRole>().Delete(siteRole);
            }

            _uow.GetRepository<BA_SiteMetadata>().Query().Where(v => v.SiteId == siteId).ToList().ForEach(_uow.GetRepository<BA_SiteMetadata>().Delete);
            _uow.GetRepository<BA_Site>().Delete(site);
            // One SaveChanges removes principals, roles, values and the site together, and the
            // cache is cleared only once it returns.
            _uow.SaveChanges();
            ClearSiteCache.ClearGetSitesCache(_cacheManager, instanceId);
        }

        // Every role of the site's type with the principals the site has in it.
        public IEnumerable<SiteRoleDto> GetUsers(Guid sharePointSiteId, string spHostUrl)
        {
            var site = GetSiteById(sharePointSiteId);
            // Roles come from the site's type in SortOrder, so a role the site has no rows in
            // still appears, with no principals.
            var roles = _uow.GetRepository<BA_Role>().Query().Where(r => r.SiteTypeId == site.SiteTypeId).OrderBy(r => r.SortOrder).ToList();
            // Each row's principal is looked up by id and rows whose lookup gives null are left
            // out; Added and AddedByPrincipalId come from the row, not the principal.
            return roles.Select(role => new SiteRoleDto
            {
                Id = role.RepositoryConfigRoleId, Name = role.Name, InternalName = role.InternalName, CanEditMetadata = role.CanEditMetadata,
                CanEditRoles = role.CanEditRoles, IsModernSiteOwners = role.IsModernSiteOwners, IsModernSiteMembers = role.IsModernSiteMembers,
                Principals = site.SiteRoles.Where(sr => sr.RoleRepositoryConfigRoleId == role.RepositoryConfigRoleId).SelectMany(sr => sr.SiteRolePrincipals)
                    .Select(p => new { Row = p, Principal = _principalManager.GetPrincipalById(p.BA_PrincipalPrincipalId) }).Where(p => p.Principal != null)
                    .Select(p => new SiteRolePrincipalDto
                    {
                        Id = p.Principal.PrincipalID, LoginName = p.Principal.LoginName, DisplayName = p.Principal.DisplayName, Email = p.Principal.Email,
                        GroupId = p.Principal.GroupId, Type = p.Principal.Type, Added = p.Row.Created, AddedByPrincipalId = p.Row.CreatedByPrincipalId
                    }).ToList()
            }).ToList();
        }

        public void AddUsersToRole(Guid sharePointSiteId, int roleId, SiteRolePrincipalDto principal, bool applyToWeb = true)
        {
            // The DTO's fields go into the feature's command unchanged, with applyToWeb passed
            // through.
            var command = new SiteRolesPrincipalsPost.Command
            {
                PrincipalId = principal.Id, LoginName = principal.LoginName, Type = principal.Type, GroupId = principal.GroupId, ApplyToWeb = applyToWeb
            };
            // The web id becomes the database site id before the feature runs; an unknown web id
            // throws here.
            var siteId = GetSiteById(sharePointSiteId).Id;
            Run(() => _siteRolesPrincipalsPost.AddAsync(siteId, roleId, command));
        }

        public void RemoveUserFromRole(Guid sharePointSiteId, int roleId, SiteRolePrincipalDto principal, bool applyToWeb = true)
        {
            // A positive Id is used as is; otherwise EnsurePrincipal gives the id for LoginName,
            // so Id 0 and "u1" use u1's principal id.
            var principalId = principal.Id > 0 ? principal.Id : _principalManager.EnsurePrincipal(principal.LoginName).PrincipalID;
            var siteId = GetSiteById(sharePointSiteId).Id;
            Run(() => _siteRolesPrincipalsDelete.DeleteAsync(siteId, roleId, principalId, applyToWeb));
        }

        // Every field of the site's type with the site's value.
        public IEnumerable<MetadataDto> GetMetadataForSharePointWebId(Guid sharePointSiteId, out string siteName, out int siteTypeId, out SiteStatus siteStatus)
        {
            var site = GetSiteById(sharePointSiteId);
            siteName = site.Name;
            siteTypeId = site.SiteTypeId;
            siteStatus = site.Status;
            // All the site's values are loaded once and matched to definitions in memory; a
            // definition without a value gets Value null.
            var values = _uow.GetRepository<BA_SiteMetadata>().Query().Where(v => v.SiteId == site.Id).ToList();
            return GetMetadataSchema(sharePointSiteId)
                .Select(d => new MetadataDto { MetadataDefinition = d, Value = values.FirstOrDefault(v => v.MetadataDefinitionId == d.Id)?.Value }).ToList();
        }

        public IEnumerable<MetadataDefinitionDto> GetMetadataSchema(Guid sharePointSiteId)
        {
            var siteTypeId = GetSiteById(sharePointSiteId).SiteTypeId;
            // Only definitions of the site's type, in SortOrder; instance definitions, whose
            // SiteTypeId is null, never match.
            return Mapper.Map<List<MetadataDefinitionDto>>(_uow.GetRepository<BA_MetadataDefinition>().Query()
                .Where(d => d.SiteTypeId == siteTypeId).OrderBy(d => d.SortOrder).ToList());
        }

        // Saves the values when the current user may edit the site's metadata; false when not.
        public bool AddSiteMetadata(Guid sharePointSiteId, IEnumerable<MetadataDto> metadata)
        {
            // The permission check comes first, so a user without rights gets false before any
            // lookup.
            if (!_roleManager.CanCurrentUserEditMetadataOnSite(sharePointSiteId))
            {
                return false;
            }

            var site = GetSiteById(sharePointSiteId);
            // A null list counts as empty: nothing changes and the call still returns true.
            foreach (var value in metadata ?? Enumerable.Empty<MetadataDto>())
            {
                // A value whose field is not on the site's type throws in SetValue before
                // SaveChanges is reached.
                SetValue(_uow, site, value.MetadataDefinition, value.Value);
            }

            _uow.SaveChanges();
            return true;
        }

        public void UpdateSiteMetadata(BA_Site site, string metadataInternalName, object value)
        {
            // Only Name is set, so SetValue finds the field by name; null stays null and other
            // values go through ToString, 42 becoming "42".
            SetValue(_uow, site, new MetadataDefinitionDto { Name = metadataInternalName }, value?.ToString());
            _uow.SaveChanges();
        }

        // Sets the value of the site's field named by the definition's id, or else by its name.
        public static void SetValue(IBusinessAppUnitOfWork uow, BA_Site site, MetadataDefinitionDto field, string value)
        {
            // Only the site's own type's definitions, so a field of another type is not found.
            var definitions = uow.GetRepository<BA_MetadataDefinition>().Query().Where(d => d.SiteTypeId == site.SiteTypeId);
            // Id wins over name: Id 5 finds definition 5, while Id 0 with Name "Owner" finds the
            // first of the type named "Owner".
            var definition = field.Id > 0 ? definitions.FirstOrDefault(d => d.Id == field.Id) : definitions.FirstOrDefault(d => d.Name == field.Name);
            if (definition == null)
            {
                throw new ArgumentException("The site's type has no metadata field " + (field.Id > 0 ? field.Id.ToString() : field.Name));
            }

            // A new row is added to the unit of work and an existing one changed in place; neither
            // is saved here, callers run SaveChanges.
            var row = uow.GetRepository<BA_SiteMetadata>().Query().FirstOrDefault(v => v.SiteId == site.Id && v.MetadataDefinitionId == definition.Id);
            if (row == null)
            {
                uow.GetRepository<BA_SiteMetadata>().Add(new BA_SiteMetadata { SiteId = site.Id, MetadataDefinitionId = definition.Id, Value = value });
            }
            else
            {
                row.Value = value;
            }
        }

        // Runs a feature's async work to its end outside the request's synchronization context.
        public static void Run(Func<Task> work)
        {
            // Task.Run starts the work on a pool thread without the caller's synchronization
            // context, so its awaits need not resume on the blocked thread; GetResult rethrows the
            // work's own exception, not an AggregateException.
            Task.Run(work).GetAwaiter().GetResult();
        }
    }
}
