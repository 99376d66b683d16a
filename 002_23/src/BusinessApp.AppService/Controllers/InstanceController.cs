/*
 * Web API controller for instances under the route prefix: lookups by app name or id,
 * administration details, archive and unarchive, administrator add and remove, metadata
 * definitions, roles and site-creation permissions. Most actions hand straight off to an injected
 * manager and turn entities into DTOs with the static AutoMapper Mapper. Endpoints that change
 * instance metadata then call clearV1SitesCache with the same instance id, so later site-list
 * reads are rebuilt. The archive actions resolve their update handler per request through
 * Ioc.ResolveWithContext with the current ActionContext instead of taking it in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using AutoMapper;
using BusinessApp.AppService.V2.Features.Instances;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Objects;
using BusinessApp.BLL.Util;
using BusinessApp.Model;
using Briretro.BLL.Attributes;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.UnitOfWork;
using System.Collections.Concurrent;
using BusinessApp.BLL.RequestScope;
using System.Threading.Tasks;

namespace BusinessApp.AppService.Controllers
{
    [RoutePrefix("api/meldevia/BusinessApp/Instances")]
    public class InstanceController : ApiController
    {
        #region Fields

        private readonly IInstanceManager _instanceManager;
        private readonly IAdministratorManager _administratorManager;
        private readonly IRoleManager _roleManager;
        private readonly ICacheManager _cacheManager;
        private readonly IUserInfo _userInfo;

        #endregion

        public InstanceController(
            IInstanceManager instanceManager,
            IAdministratorManager administratorManager,
            IRoleManager roleManager,
            ICacheManager cacheManager, IUserInfo userInfo)
        {
            _instanceManager = instanceManager;
            _administratorManager = administratorManager;
            _roleManager = roleManager;
            _cacheManager = cacheManager;
            _userInfo = userInfo;
        }

        #region API Methods

        /// <summary>
        /// The calling user is made an administrator of the instance before the resync runs, so the
        /// resync sees that assignment; commit is passed through unchanged and defaults to false
        /// when the query string omits it.
        /// </summary>
        [MeldeviaRoleMembersOnly(MeldeviaRole.Sponsor, MeldeviaRole.CategoryAdministrator, MeldeviaRole.InstanceAdministrator)]
        [HttpGet]
        [Route("{instanceId}/resyncRights")]
        public IHttpActionResult ResyncRights(int instanceId, bool commit = false)
        {
            _administratorManager.AddAdministrator(instanceId, _userInfo.LoginName);

            var msg = _instanceManager.ReSyncInstanceRoleAssignments(instanceId, commit);

            return Ok(msg);
        }

        [Route("App/{appName}")]
        [HttpGet]
        public IEnumerable<InstanceDto> GetInstancesByAppName(string appName)
        {
            // Null or empty names are rejected with ArgumentException; a whitespace-only name
            // passes this check and reaches the manager.
            if (string.IsNullOrEmpty(appName))
            {
                throw new ArgumentException("Invalid argument", "appName");
            }
            return Mapper.Map<IEnumerable<InstanceDto>>(_instanceManager.GetInstancesByAppName(appName));
        }

        [Route("{instanceId}")]
        [HttpGet]
        public IEnumerable<InstanceDto> GetInstancesById(int instanceId)
        {
            // The single mapped instance is wrapped in a one-element array so this route returns a
            // list, in the same shape as the app-name route.
            return new[] { Mapper.Map<InstanceDto>(_instanceManager.GetInstanceById(instanceId, true)) };
        }

        #region Instance Administration, Metadata, and Roles

        [Route("{instanceId}/Administration")]
        [HttpGet]
        public InstanceAdministrationDto GetInstanceAdministration(int instanceId)
        {
            var instance = _instanceManager.GetInstanceById(instanceId, true);

            var instanceAdmin = Mapper.Map<InstanceAdministrationDto>(instance);

            // Administrators are looked up again by principal id and the instance Url, and this
            // replaces whatever the mapping step put into the DTO's Administrators, so the
            // assignment must come after the Map call.
            var principalIds = instance.Administrators.Select(x => x.PrincipalId).ToList();
            instanceAdmin.Administrators = _administratorManager.GetAllByPrincipalIds(principalIds, instance.Url);

            return instanceAdmin;
        }

        [Route("{instanceId}/Actions/UnArchive")]
        [HttpPut]
        public async Task<IHttpActionResult> UnArchiveInstance(int instanceId)
        {
            // The handler is resolved per request with ActionContext so that it is built against
            // the current request's context.
            await Ioc.ResolveWithContext<InstanceUnArchiveUpdate>(ActionContext).Update(instanceId);

            return Ok();
        }

        [Route("{instanceId}/Actions/Archive")]
        [HttpPut]
        public async Task<IHttpActionResult> ArchiveInstance(int instanceId, InstanceUpdate.Command command)
        {
            await Ioc.ResolveWithContext<InstanceArchiveUpdate>(ActionContext).Update(instanceId);

            return Ok();
        }

        [Route("{instanceId}/Administrators")]
        [HttpPost]
        public AdministratorDto AddAdministrator(int instanceId, [FromBody]AdministratorDto administrator)
        {
            return _administratorManager.AddAdministrator(instanceId, administrator.LoginName);
        }

        /// <summary>
        /// The :int constraint sends numeric segments here, so "Administrators/42" removes
        /// principal 42, while any non-numeric segment falls through to the login-name overload
        /// below.
        /// </summary>
        [Route("{instanceId}/Administrators/{principalId:int}")]
        [HttpDelete]
        public IHttpActionResult RemoveAdministrator(int instanceId, int principalId)
        {
            _administratorManager.Remove(instanceId, principalId);
            return Ok();
        }

        [Route("{instanceId}/Administrators/{loginName}")]
        [HttpDelete]
        public IHttpActionResult RemoveAdministrator(int instanceId, string loginName)
        {
            _administratorManager.Remove(instanceId, loginName);
            return Ok();
        }

        /// <summary>
        /// pushToExistingTypes is a route segment, so callers supply it in the URL; after the
        /// definitions are saved, the cached site list for the instance is cleared.
        /// </summary>
        [Route("{instanceId}/Metadata/{pushToExistingTypes}")]
        [HttpPost]
        public void UpdateMetadata(int instanceId, [FromBody]IEnumerable<MetadataDefinitionDto> metadataDefs, bool pushToExistingTypes = false)
        {
            _instanceManager.UpdateMedataDefnitions(instanceId, metadataDefs, pushToExistingTypes);
            this.clearV1SitesCache(instanceId);
        }

        [Route("{instanceId}/Metadata")]
        [HttpGet]
        public IEnumerable<MetadataDefinitionDto> GetMetadata(int instanceId)
        {
            return _instanceManager.GetMetadataDefinitions(instanceId);
        }

        [Route("{instanceId}/Metadata/{metadataDefId}")]
        [HttpDelete]
        public void DeleteInstanceMetadata(int instanceId, int metadataDefId)
        {
            // The cached site list is cleared only after the removal returns, so a throwing
            // removal leaves the cache as it was.
            _instanceManager.RemoveMetadata(instanceId, metadataDefId);
            this.clearV1SitesCache(instanceId);
        }

        [Route("{instanceId}/Roles")]
        [HttpGet]
        public IEnumerable<RoleDto> GetRoles(int instanceId)
        {
            return Mapper.Map<IEnumerable<RoleDto>>(_roleManager.GetRolesOnInstance(instanceId));
        }

        [Route("{instanceId}/SiteCreationPermissions")]
        [HttpGet]
        public IEnumerable<PrincipalDto> GetSiteCreationPermissions(int instanceId)
        {
            return _instanceManager.GetSiteCreationPermissions(instanceId);
        }

        [Route("{instanceId}/SiteCreationPermissions")]
        [HttpPost]
        public void SaveSiteCreationPermissions(int instanceId, IEnumerable<PrincipalDto> principals)
        {
            _instanceManager.SaveSiteCreationPermissions(instanceId, principals);
        }
        #endregion

        #endregion

        #region Private Methods

        /// <summary>
        /// Returns the instance whose Id matches, or null when no row matches, via FirstOrDefault.
        /// </summary>
        private BA_Instance getInstanceById(IUnitOfWork unitOfWork, int instanceId)
        {
            return unitOfWork.GetRepository<BA_Instance>().Query().Where(x => x.Id == instanceId).FirstOrDefault();
        }
        /// <summary>
        /// Shared cache-clear step keyed by instance id, used after every metadata change in this
        /// controller.
        /// </summary>
        private void clearV1SitesCache(int instanceId)
        {
            ClearSiteCache.ClearGetSitesCache(_cacheManager, instanceId);
        }
        #endregion
    }
}
