/*
 * Exposes HTTP endpoints for principals: ensuring and searching users and groups, details of the
 * calling user, audience maintenance, forgetting users and syncing one AD group. Most actions hand
 * straight to the injected principal, rights and language managers. The two audience reads instead
 * query MeldeviaContainer directly, opening and disposing a context per call and mapping entities
 * to PrincipalDto by hand. Admin-only actions carry MeldeviaRoleMembersOnly attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http;
using AutoMapper;
using Briretro.BLL.Attributes;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Controllers
{
    [RoutePrefix("api/meldevia/365/principals")]
    public class PrincipalController : ApiController
    {
        private readonly IPrincipalManager _principalManager;
        private readonly IADManager _adManager;
        private readonly IRightsManager _rightsManager;
        private readonly ILanguageManager _languageManager;
        private readonly ISharepointContextFactory _sharepointContextFactory;

        public PrincipalController(ISharepointContextFactory sharepointContextFactory, IPrincipalManager principalManager, IADManager adManager, IRightsManager rightsManager, ILanguageManager languageManager)
        {
            _sharepointContextFactory = sharepointContextFactory;
            _principalManager = principalManager;
            _adManager = adManager;
            _rightsManager = rightsManager;
            _languageManager = languageManager;
        }

        [HttpPost]
        [Route("ensure")]
        public IHttpActionResult EnsurePrincipal(PrincipalDto principal)
        {
            // Wraps the manager's result in an object with a principal property.
            return Ok(new { principal = _principalManager.EnsurePrincipal(principal) });
        }

        [HttpPost]
        [Route("ensureMany")]
        public IHttpActionResult EnsurePrincipals(List<PrincipalDto> principal)
        {
            return Ok(new { principals = _principalManager.EnsurePrincipals(principal) });
        }

        [HttpGet]
        [Route("searchGroups")]
        [Route("searchGroups('{searchTerm}')")]
        [Route("searchGroups('{searchTerm}',{includeMeldeviaGroups})")]
        public IEnumerable<object> SearchGroups([FromUri] string searchTerm, [FromUri] bool includeMeldeviaGroups = false)
        {
            // A null or empty term returns an empty list without reaching the manager. The three
            // route templates let the term and flag come from the path, for example
            // searchGroups('sales',true), or from the query string.
            if (string.IsNullOrEmpty(searchTerm))
                return new List<PrincipalDto>();
            return _principalManager.SearchGroups(searchTerm, includeMeldeviaGroups);
        }

        [HttpGet]
        [Route("searchUsers")]
        [Route("searchUsers('{searchTerm}')")]
        public IEnumerable<object> SearchUsers([FromUri] string searchTerm, [FromUri] bool includeExternals = true, [FromUri] bool includeInternals = true)
        {
            if (string.IsNullOrEmpty(searchTerm))
                return new List<PrincipalDto>();
            return _principalManager.SearchUsers(searchTerm, includeExternals, includeInternals);
        }

        [HttpGet]
        [Route("searchUsersAndGroups")]
        [Route("searchUsersAndGroups('{searchTerm}',{includeDbPrincipals})")]
        public IEnumerable<object> SearchUsersAndGroups([FromUri] string searchTerm, [FromUri] bool includeDbPrincipals = false, [FromUri] bool includeExternals = true, [FromUri] bool includeInternals = true)
        {
            if (string.IsNullOrEmpty(searchTerm))
                return new List<PrincipalDto>();
            return _principalManager.SearchPrincipals(searchTerm, includeDbPrincipals, includeExternals, includeInternals);
        }

        [HttpGet]
        [Route("me")]
        public PrincipalDto GetCurrentPrincipal()
        {
            return _principalManager.GetCurrentPrincipal();
        }

        [HttpGet]
        [Route("me/token")]
        [CustomModulesOnly]
        public string GetCurrentUserToken()
        {
            return _sharepointContextFactory.GetCurrentUserToken(null);
        }

        [HttpGet]
        [Route("me/permissions")]
        public IEnumerable<string> GetCurrentUserPermissions()
        {
            // Roles are returned by their enum names.
            return _rightsManager.GetCurrentUserRoles().Select(x => x.ToString());
        }

        [HttpGet]
        [Route("me/hasPermission/{permission}")]
        public bool GetCurrentUserHasRole(string permission)
        {
            MeldeviaRole parsedMeldeviaRole;
            // Enum.TryParse is case-sensitive here, so 'admin_global_admin' yields false rather
            // than an error. It also accepts numeric strings, so '2' parses to whatever value 2 is
            // before the rights check runs.
            return Enum.TryParse(permission, out parsedMeldeviaRole) &&
                   _rightsManager.IsCurrentUserInAnyMeldeviaRole(parsedMeldeviaRole);
        }

        [HttpGet]
        [Route("me/groups")]
        public IEnumerable<PrincipalDto> GetCurrentUserGroups()
        {
            // The group lookup is keyed by the PrincipalID of the caller as the principal manager
            // resolves it.
            return _principalManager.GetUserGroups(_principalManager.GetCurrentPrincipal().PrincipalID);
        }

        [HttpPut]
        [Route("me/language")]
        public void UpdateCurrentUserLanguage([FromBody]string language)
        {
            // The code is checked as given but stored lower-cased, so 'EN' is saved as 'en' when
            // GetLanguage('EN') returns a language.
            if (_languageManager.GetLanguage(language) != null)
            {
                var principalDto = _principalManager.GetCurrentPrincipal();

                principalDto.LanguageTag = language.ToLower();

                _principalManager.SavePrincipal(principalDto);
            }
            else
            {
                // A plain Exception reaches Web API as a 500 response, not a 400.
                throw new Exception("Unsupported language");
            }
        }

        [HttpGet]
        [Route("audiences")]
        public IEnumerable<object> GetAudiences(bool showHiddenAudiences = false)
        {
            List<Principal> audiences;
            using (var db = new MeldeviaContainer())
            {
                // ToList runs inside the using block, so the query completes before the context is
                // disposed. The hidden flag only adds HiddenAudience to Audience and
                // CustomAudience.
                audiences = showHiddenAudiences ? db.Principal.Where(p => p.Type == PrincipalType.Audience || p.Type == PrincipalType.CustomAudience || p.Type == PrincipalType.HiddenAudience).ToList() : db.Principal.Where(p => p.Type == PrincipalType.Audience || p.Type == PrincipalType.CustomAudience).ToList();
            }

            // The projection runs over the in-memory list and reads only scalar fields, so it
            // still works after the context is gone.
            return audiences.Select(p => new PrincipalDto { PrincipalID = p.PrincipalID, Type = p.Type, DisplayName = p.DisplayName, SearchQuery = p.SearchQuery, GroupId = p.GroupId, Email = p.Email, LoginName = p.LoginName });
        }

        [HttpGet]
        [Route("audiences/members")]
        public object GetAudienceMembers([FromUri]int id, [FromUri(Name = "$skip")] int skip = 0, [FromUri(Name = "$take")] int take = 100)
        {
            var totalCount = 0;

            var members = new List<Principal>();

            using (var db = new MeldeviaContainer())
            {
                // Include loads all members eagerly, so the filtering, sorting and paging below
                // run in memory over the whole member set. An unknown id leaves memberCount at 0
                // and an empty list.
                var audience = db.Principal.Include("Members").FirstOrDefault(p => p.PrincipalID == id);

                if (audience != null)
                {
                    // get the count of users without the false users (removed)

                    totalCount = audience.Members.Where((p) => p.LoginName != "(removed)").Count();

                    // Sorting by DisplayName then LoginName keeps pages in a fixed order. With
                    // skip 100 and take 100, the call returns filtered members 101 to 200.
                    members = audience.Members.Where((p) => p.LoginName != "(removed)").OrderBy(m => m.DisplayName).ThenBy(m => m.LoginName).Skip(skip).Take(take).ToList();
                }
            }

            return new
            {
                memberCount = totalCount,
                audienceMembers = members.Where((p) => p.LoginName != "(removed)").Select(p => new PrincipalDto { PrincipalID = p.PrincipalID, Type = p.Type, DisplayName = p.DisplayName, Email = p.Email, LoginName = p.LoginName }).ToList()
            };
        }

        [HttpPost]
        [Route("audiences")]
        public IHttpActionResult SaveAudience(PrincipalDto audience)
        {
            try
            {
                var savedGroup = _principalManager.SavePrincipal(audience);

                // The returned type echoes the request DTO, while the id, name and search query
                // come from the saved principal.
                return Ok(new { PrincipalId = savedGroup.PrincipalID, displayName = savedGroup.DisplayName, searchTerm = savedGroup.SearchQuery, type = audience.Type });
            }
            catch (Exception ex)
            {
                // Failures come back as 500 responses carrying the exception instead of
                // propagating.
                return InternalServerError(ex);
            }
        }

        [HttpDelete]
        [Route("audiences")]
        public IHttpActionResult DeleteAudience([FromUri]int id)
        {
            try
            {
                _principalManager.DeletePrincipal(id);

                return Ok();
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        [HttpPost]
        [Route("forgetUser")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Admin_ForgetUser_Admin)]
        public IHttpActionResult ForgetUser([FromBody] PrincipalDto user)
        {
            try
            {
                // The response body is the manager's boolean result for that login name.
                return Ok(_principalManager.ForgetUser(user.LoginName));
            }
            catch (Exception ex)
            {
                return InternalServerError(ex);
            }
        }

        [HttpPost]
        [Route("forgetUsers")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Admin_ForgetUser_Admin)]
        public IHttpActionResult ForgetUsers([FromBody] List<PrincipalDto> users)
        {
            var passed = true;

            foreach (var u in users)
            {
                try
                {
                    // ForgetUser is called before the &&, so every user is processed even after a
                    // false result. For results true, false, true the response is false.
                    passed = _principalManager.ForgetUser(u.LoginName) && passed;
                }
                catch (Exception ex)
                {
                    // An exception ends the loop at once: earlier users stay forgotten and later
                    // ones are never attempted.
                    return InternalServerError(ex);
                }
            }

            return Ok(passed);
        }

        [HttpPost]
        [Route("singleAdGroupSync")]
        [MeldeviaRoleMembersOnly(MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Admin_Audience_Admin)]
        public IHttpActionResult SingleAdGroupSync([FromBody] Guid groupId)
        {
            return Ok(_principalManager.SingleAdGroupSync(groupId));
        }
    }
}
