/*
 * Web API controller for site types within an instance: listing, create, update and delete,
 * metadata definitions and their sort order, roles with default principals, repository settings,
 * prefix checks and noticeboard channels. Actions hand off to injected managers and map results
 * with AutoMapper. Changes to site types and roles clear the cached site list for the instance
 * from the route; metadata endpoints only know a site type id, so they call the cache helper with
 * its default instance id of 0. Delete turns manager exceptions with known messages into 400
 * responses and all others into 500.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Results;
using AutoMapper;
using BusinessApp.BLL.Managers;
using BusinessApp.BLL.Objects;
using BusinessApp.BLL.Util;
using BusinessApp.Model;
using Noticeboard.BLL.Managers;
using Noticeboard.BLL.Objects;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.BLL.Managers.TemplateInstall;
using System.Web.Http.ModelBinding;

namespace BusinessApp.AppService.Controllers
{
    [RoutePrefix("api/meldevia/BusinessApp/SiteTypes")]
    public class SiteTypeController : ApiController
    {
        #region Fields
        private readonly ISiteTypeManager _siteTypeManager;
        private readonly IRoleManager _roleManager;
        private readonly IPrincipalManager _principalManager;
        private readonly ICacheManager _cacheManager;
        private readonly ChannelManager _channelManager;

        #endregion

        public SiteTypeController(
            ISiteTypeManager siteTypeManager, 
            IRoleManager roleManager, 
            ICacheManager cacheManager, 
            IPrincipalManager principalManager,
            ChannelManager channelManager)
        {
            _siteTypeManager = siteTypeManager;
            _roleManager = roleManager;
            _cacheManager = cacheManager;
            _principalManager = principalManager;
            _channelManager = channelManager;
        }

        #region API Methods
        [Route("{instanceId}")]
        [HttpGet]
        public IEnumerable<SiteTypeDto> GetSiteTypesByInstance(int instanceId)
        {
            // Ids below 1 are rejected before the manager is called.
            if (instanceId < 1)
            {
                throw new ArgumentException("Invalid argument", "instanceId");
            }

            return Mapper.Map<IEnumerable<SiteTypeDto>>(_siteTypeManager.GetSiteTypesByInstance(instanceId));
        }

        [Route("{siteTypeId}/Update")]
        [HttpPost]
        public SiteTypeDto UpdateSiteType(int siteTypeId, [FromBody] SiteTypeDto siteType)
        {
            // Only the name is checked here; the id comes from the route, not from the body.
            if (string.IsNullOrEmpty(siteType.Name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            return Mapper.Map<SiteTypeDto>(_siteTypeManager.UpdateSiteType(siteTypeId, siteType));
        }

        [Route("{instanceId}/Create")]
        [HttpPost]
        public SiteTypeDto CreateSiteType(int instanceId, [FromBody] string name)
        {
            // The body is a bare JSON string holding the new name; null or empty throws before
            // anything is created.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            var newSitetype = _siteTypeManager.CreateSiteType(instanceId, name);
            this.clearV1SitesCache(instanceId);
            return Mapper.Map<SiteTypeDto>(newSitetype);
        }

        [Route("{instanceId}/{siteTypeId}")]
        [HttpDelete]
        public IHttpActionResult RemoveSiteType(int instanceId, int siteTypeId)
        {
            // The cache is cleared only after a delete that did not throw.
            try
            {
                _siteTypeManager.DeleteSiteType(instanceId, siteTypeId);
                this.clearV1SitesCache(instanceId);

                return Ok();
            }
            catch (Exception ex)
            { 
                // Errors are sorted by message text: these four substrings give 400 with the
                // message, anything else gives 500 with the exception, so rewording those messages
                // in the manager turns them into 500 responses.
                if (ex.Message.Contains("Instance not found with id: ")
                    || ex.Message.Contains("SiteType not found with id: ")
                    || ex.Message.Contains("Cannot delete a sitetype on a different instance")
                    || ex.Message.Contains("Cannot delete a sitetype that is already in use")
                    )
                {
                    return new ResponseMessageResult(Request.CreateErrorResponse(System.Net.HttpStatusCode.BadRequest, new HttpError(ex.Message)));
                }
                return InternalServerError(ex);
            }
        }
        [Route("{sitetypeId}/Metadata")]
        [HttpGet]
        public IEnumerable<MetadataDefinitionDto> GetSiteTypeMetadata(int sitetypeId)
        {
            return _siteTypeManager.GetMetadata(sitetypeId);
        }

        [Route("{sitetypeId}/Metadata")]
        [HttpPut]
        public void UpdateSiteTypeMetadata(int sitetypeId, [FromBody]IEnumerable<MetadataDefinitionDto> metadataDefs)
        {
            // Definitions are updated one call at a time; an exception partway through stops the
            // loop and skips the cache clear.
            foreach (var metadataDef in metadataDefs)
            {
                _siteTypeManager.UpdateMetadata(sitetypeId, metadataDef);
            }
            // Called with no argument, so the helper receives instance id 0.
            this.clearV1SitesCache();
        }

        [Route("{sitetypeId}/Metadata/SetSortOrder")]
        [HttpPut]
        public void SortSiteTypeMetadata(int sitetypeId, [FromBody]MetadataDefinitionDto metadataDef)
        {
            _siteTypeManager.SortMetadata(sitetypeId, metadataDef);
            this.clearV1SitesCache();
        }

        [Route("{sitetypeId}/Metadata/AddInstanceMetadataDefinition")]
        [HttpPost]
        public void AddInstanceMetadataDefinition(int sitetypeId, [FromBody]MetadataDefinitionDto metadataDef)
        {
            // Only the Id of the posted definition is used; its other fields are ignored.
            _siteTypeManager.AddInstanceMetadataDefinition(sitetypeId, metadataDef.Id);
            this.clearV1SitesCache();
        }

        [Route("{sitetypeId}/Metadata/RemoveInstanceMetadataDefinition")]
        [HttpPost]
        public void RemoveInstanceMetadataDefinition(int sitetypeId, [FromBody]MetadataDefinitionDto metadataDef)
        {
            _siteTypeManager.RemoveInstanceMetadataDefinition(sitetypeId, metadataDef.Id);
            this.clearV1SitesCache();
        }

        [Route("{sitetypeId}/Metadata")]
        [HttpPost]
        public void CreateSiteTypeMetadata(int sitetypeId, [FromBody]MetadataDefinitionDto metadataDef)
        {
            _siteTypeManager.CreateMetadata(sitetypeId, metadataDef);
            this.clearV1SitesCache();
        }

        [Route("{sitetypeId}/Metadata/{metadataDefId}")]
        [HttpDelete]
        public void DeleteSiteTypeMetadata(int sitetypeId, int metadataDefId)
        {
            _siteTypeManager.DeleteMetadata(sitetypeId, metadataDefId);
            this.clearV1SitesCache();
        }

        [Route("{sitetypeId}/Metadata/Design")]
        [HttpGet]
        public IEnumerable<MetadataDefinitionDto> GetSiteTypeMetadataDesignForm(int sitetypeId)
        {
            return _siteTypeManager.GetMetadataDesignForm(sitetypeId);
        }

        [Route("{instanceId}/{siteTypeId}/Roles")]
        [HttpGet]
        public IEnumerable<RoleDto> GetRoles(int instanceId, int siteTypeId)
        {
            // For each role, every default principal is fetched with its own lookup by
            // PrincipalId, so two roles with three principals each make six principal calls; the
            // mapped DTO must already hold a DefaultPrincipals collection for Add to work.
            var result = new List<RoleDto>();

            var roles = _roleManager.GetRoles(siteTypeId);

            foreach (var role in roles)
            {
                var roleDto = Mapper.Map<RoleDto>(role);

                foreach (var principal in role.DefaultPrincipals)
                {
                    roleDto.DefaultPrincipals.Add(_principalManager.GetPrincipalById(principal.PrincipalId));
                }

                result.Add(roleDto);
            }

            return result;
        }

        [Route("{instanceId}/{siteTypeId}/Roles")]
        [HttpPost]
        public RoleDto AddOrUpdateRole(int instanceId, int siteTypeId, [FromBody] RoleDto roleDto)
        {
            if (string.IsNullOrEmpty(roleDto.Name))
            {
                throw new ArgumentException("Name cannot be null or empty");
            }

            // The returned role is re-read through GetRoles and picked by Id equal to
            // result.RepositoryConfigRoleId; Single throws if no role or more than one matches.
            var result = _roleManager.AddOrUpdateRole(siteTypeId, roleDto, roleDto.DefaultPrincipals);

            this.clearV1SitesCache(instanceId);

            return GetRoles(instanceId, siteTypeId).Single(r => r.Id == result.RepositoryConfigRoleId);
        }

        [Route("{instanceId}/{siteTypeId}/Roles/{roleId}")]
        [HttpDelete]
        public IHttpActionResult DeleteRole(int instanceId, int siteTypeId, int roleId)
        {
            // The role is deleted and the instance's cache cleared before Ok is returned.
            _roleManager.DeleteRole(siteTypeId, roleId);
            this.clearV1SitesCache(instanceId);
            return Ok();
        }

        [Route("{instanceId}/{siteTypeId}/RepositorySetting")]
        [HttpGet]
        public RepositorySettingsDto GetRepositorySetting(int instanceId, int siteTypeId)
        {
            return _siteTypeManager.GetSitetypeRepositorySettings(instanceId, siteTypeId);
        }
        
        [Route("{siteTypeId}/IsPrefixValid")]
        [HttpGet]
        public bool IsPrefixValid(int siteTypeId, string prefix)
        {
            return _siteTypeManager.IsPrefixValidForSitetype(siteTypeId, prefix);
        }

        [HttpGet]
        [Route("{siteTypeId}/availableNoticeboardChannels")]
        public IHttpActionResult GetAvailableNoticeboardChannels(int siteTypeId)
        {
            // Channels are fetched with fixed arguments and wrapped in an anonymous object, so the
            // JSON body has a single channels property.
            var userChannels = _channelManager.GetChannels(null, null, true, false, false, false, false, false, false, true, true);

            var responseModel = new
            {
                channels = userChannels,
            };
            return Ok(responseModel);
        }

        [Route("{instanceId}/{siteTypeId}/RepositorySetting")]
        [HttpPost]
        public void SaveRepositorySetting(int instanceId, int siteTypeId, RepositorySettingsDto settings)
        {
            // Settings are saved without a cache clear, unlike the site type and role changes
            // above.
            _siteTypeManager.SaveSitetypeRepositorySettings(instanceId, siteTypeId, settings);
        }
        #endregion

        #region private Methods
        /// <summary>
        /// Callers that omit the id pass 0 to ClearGetSitesCache.
        /// </summary>
        private void clearV1SitesCache(int instanceId = 0)
        {
            ClearSiteCache.ClearGetSitesCache(_cacheManager, instanceId);
        }
        #endregion

    }
}
