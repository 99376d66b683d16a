/*
 * Web API controller for sites: listing created sites the user can access, the new-site form,
 * creation, removing records whose SharePoint site is gone, role membership and metadata.
 * Site-level calls are keyed by the SharePoint site Guid, while listing and permission checks use
 * the instance id. Actions that change sites, roles or metadata end by clearing the cached site
 * list for the owning instance, found through the site's SiteType. Creation first saves the
 * request, then provisions the SharePoint site at once unless the site type requires approval.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using AutoMapper;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Objects;
using BusinessApp.BLL.Objects.SiteRoles;
using BusinessApp.BLL.Objects.SiteMetadata;
using Noticeboard.BLL.Managers;
using BusinessApp.BLL.Objects.Requests;
using BusinessApp.BLL.SiteCreation;
using BusinessApp.AppService.V2.Features.Sites;
using BusinessApp.AppService.V2.Features.Instances;
using BusinessApp.Model;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using System.Net.Http.Formatting;
using System.Web;
using System.Xml.Serialization;
using Briretro.BLL.Attributes;
using BusinessApp.BLL.RequestScope;
using System.Collections.Concurrent;
using BusinessApp.BLL.Objects.UnifiedSitesList;
using BusinessApp.BLL.Util;

namespace BusinessApp.AppService.Controllers
{
    [RoutePrefix("api/meldevia/BusinessApp/Sites")]
    public class SiteController : ApiController
    {
        private readonly ISiteManager _siteManager;
        private readonly IInstanceManager _instanceManager;
        private readonly ISiteTypeManager _siteTypeManager;
        private readonly ISiteCreationWorker _siteCreationWorker;
        private readonly ISharePointSiteManager _sharePointSiteManager;
        private readonly IRoleManager _roleManager;
        private readonly ICacheManager _cacheManager;

        private readonly SiteActionCreateSharePointSite _siteActionCreateSharePointSite;

        public SiteController(
            ISiteManager siteManager,
            IInstanceManager instanceManager,
            ISiteTypeManager siteTypeManager,
            ISiteSearchManager siteSearchManager,
            ISiteCreationWorker siteCreationWorker,
            ISharePointSiteManager sharePointSiteManager, IRoleManager roleManager,
            ICacheManager cacheManager,
            SiteActionCreateSharePointSite siteActionCreateSharePointSite
            )
        {
            _siteManager = siteManager;
            _instanceManager = instanceManager;
            _siteTypeManager = siteTypeManager;
            _siteCreationWorker = siteCreationWorker;
            _sharePointSiteManager = sharePointSiteManager;
            _roleManager = roleManager;
            _cacheManager = cacheManager;
            _siteActionCreateSharePointSite = siteActionCreateSharePointSite;
        }

        [Route("{instanceId}")]
        [HttpGet]
        public IEnumerable<SiteDto> GetAllByInstance(int instanceId)
        {
            // Only sites in the Created status are returned, and only those the current user can
            // access.
            return _siteManager.GetWhereUserHasAccess(instanceId, SiteStatus.Created);
        }

        [Route("{instanceId}/NewSiteForm")]
        [HttpGet]
        public NewSiteFormDto GetNewSiteForm(int instanceId)
        {
            // Ids below 1 are rejected before any lookup; 0 and negative ids throw
            // ArgumentException.
            if (instanceId < 1)
            {
                throw new ArgumentException("Invalid argument", "instanceId");
            }

            var sitetypes = Mapper.Map<IEnumerable<NewSiteFormSiteTypeDto>>(_siteTypeManager.GetSiteTypesByInstance(instanceId));

            // Each site type's readiness takes its own manager call, so the form costs one call
            // per site type; HasAvailableRepositories is always set to true here.
            foreach (var sitetype in sitetypes)
            {
                sitetype.IsReadyForCreation = _siteTypeManager.IsSitetypeReadyForCreation(sitetype.Id);
            }

            return new NewSiteFormDto
            {
                HasAvailableRepositories = true,
                SiteTypes = sitetypes
            };
        }

        [Route]
        [HttpPost]
        public async Task<SiteDto> Create([FromBody] NewSiteRequest request)
        {
            // Checks run in order: site type id, then name, then the current user's right to
            // create sites in the instance that owns the site type; a failed right check throws
            // UnauthorizedAccessException before anything is saved.
            if (request.SiteTypeId < 1)
            {
                throw new ArgumentException("Invalid argument", "SiteTypeId");
            }

            if (string.IsNullOrEmpty(request.SiteName))
            {
                throw new ArgumentException("SiteName cannot be null or empty");
            }

            var siteType = _siteTypeManager.GetById(request.SiteTypeId);

            if (!_roleManager.CanCurrentUserCreateSites(siteType.InstanceId))
            {
                throw new UnauthorizedAccessException();
            }

            // The site record is saved first; when the site type has ApprovalEnabled false,
            // SharePoint creation is awaited right away with the request's ProcessId, otherwise
            // this action creates no SharePoint site.
            var newSite = _siteCreationWorker.Save(request);

            if (! siteType.ApprovalEnabled)
            {
                await _siteActionCreateSharePointSite.CreateAsync(newSite.Id, new SiteActionCreateSharePointSite.Command { ProcessId = request.ProcessId });
            }

            // The cache is cleared in both the approval and non-approval cases.
            clearV1SitesCache(siteType.InstanceId);

            return Mapper.Map<SiteDto>(newSite);
        }

        [Route("DeleteIfSiteNotExists")]
        [HttpPost]
        public bool DeleteIfSiteNotExistsAsync([FromBody] string url)
        {
            // Returns true when the SharePoint site exists; the stored record for the url is
            // deleted only when it does not.
            var siteExists = _sharePointSiteManager.DoesSharePointSiteExist(url);
            if (!siteExists)
            {
                _siteManager.DeleteByUrl(url);
            }

            return siteExists;
        }
        [Route("{sharePointSiteId}/UserRoles")]
        [HttpGet]
        public SiteRoleResponse GetUsers(Guid sharePointSiteId, [FromUri] string spHostUrl)
        {
            return new SiteRoleResponse
            {
                SiteRoles = _siteManager.GetUsers(sharePointSiteId, spHostUrl),
                CurrentUserCanEditRoles = _roleManager.CanCurrentUserEditRolesOnSite(sharePointSiteId)
            };
        }

        [Route("{sharePointSiteId}/Roles/{roleId}/AddUser")]
        [HttpPost]
        public void AddUserToRole(Guid sharePointSiteId, int roleId, [FromBody]SiteRolePrincipalDto principal, bool applyToWeb = true)
        {
            // If the current user may not edit roles, no change is made and no error is returned;
            // the cache below is cleared either way.
            if (_roleManager.CanCurrentUserEditRolesOnSite(sharePointSiteId))
            {
                _siteManager.AddUsersToRole(sharePointSiteId, roleId, principal, applyToWeb);
            }

            // The site is loaded after the change only to reach its SiteType's InstanceId for the
            // cache clear.
            var site = _siteManager.GetSiteById(sharePointSiteId);
            clearV1SitesCache(site.SiteType.InstanceId);
        }

        [Route("{sharePointSiteId}/Roles/{roleId}/RemoveUsers")]
        [HttpPost]
        public void RemoveUserFromRole(Guid sharePointSiteId, int roleId, [FromBody]SiteRolePrincipalDto principal, bool applyToWeb = true)
        {
            if (_roleManager.CanCurrentUserEditRolesOnSite(sharePointSiteId))
            {
                _siteManager.RemoveUserFromRole(sharePointSiteId, roleId, principal, applyToWeb);
            }

            var site = _siteManager.GetSiteById(sharePointSiteId);
            clearV1SitesCache(site.SiteType.InstanceId);
        }

        [Route("{sharePointSiteId}/Metadata")]
        [HttpGet]
        public SiteMetadataResponse GetMetadataBySiteId(Guid sharePointSiteId)
        {
            // These out values are filled by GetMetadataForSharePointWebId; the object initializer
            // assigns members in written order, so SiteMetadata runs first and the out values are
            // set before SiteName, SiteTypeID and Status read them.
            string siteName;
            int siteTypeId;
            SiteStatus siteStatus;
            return new SiteMetadataResponse
            {
                SiteMetadata = _siteManager.GetMetadataForSharePointWebId(sharePointSiteId, out siteName, out siteTypeId, out siteStatus),
                SiteName = siteName,
                SiteTypeID = siteTypeId,
                Status = siteStatus,
                SiteMetadataSchema = _siteManager.GetMetadataSchema(sharePointSiteId),
                CurrentUserCanEditMetadata = _roleManager.CanCurrentUserEditMetadataOnSite(sharePointSiteId)
            };
        }

        [Route("{sharePointSiteId}/Metadata")]
        [HttpPost]
        public bool SaveMetadataBySiteId(Guid sharePointSiteId, [FromBody]IEnumerable<MetadataDto> metadataValues)
        {
            // The save result is held until the owning instance's cache is cleared, then returned.
            var result = _siteManager.AddSiteMetadata(sharePointSiteId, metadataValues);
            var site = _siteManager.GetSiteById(sharePointSiteId);
            clearV1SitesCache(site.SiteType.InstanceId);

            return result;
        }

        [Route("{instanceId}/CanCreateSites")]
        [HttpGet]
        public bool CanCurrentUserCreateSites(int instanceId)
        {
            // Same rule as the new-site form: ids below 1 throw before the permission check.
            if (instanceId < 1)
            {
                throw new ArgumentException("Invalid argument", "instanceId");
            }
            return _roleManager.CanCurrentUserCreateSites(instanceId);
        }
        
        #region Private Methods
        /// <summary>
        /// Clears the cached site list for one instance through the shared ClearSiteCache helper.
        /// </summary>
        private void clearV1SitesCache(int instanceId)
        {
            ClearSiteCache.ClearGetSitesCache(_cacheManager, instanceId);
        }
        #endregion
    }
}
