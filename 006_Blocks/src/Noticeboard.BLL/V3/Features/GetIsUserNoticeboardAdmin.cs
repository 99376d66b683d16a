/*
 * Decides whether the current principal is a noticeboard admin, returning false without any lookup
 * when there is no current principal. The check runs synchronously inside a cached delegate keyed
 * by principal id, and its result is wrapped in a completed task.
 */
using System.Linq;
using System.Threading.Tasks;
using System.Xml.XPath;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Noticeboard.BLL.V3.Features
{
    // A noticeboard admin is named (or one of their groups is) in /Config/Noticeboard/Administrators (principal ids, comma
    // separated) or has the role Modules_Global_Admin.
    public class GetIsUserNoticeboardAdmin
    {
        private readonly IPrincipalManager _principalManager;
        private readonly IConfigurationManager _configurationManager;
        private readonly IRightsManager _rightsManager;
        private readonly ICacheManager _cacheManager;

        public GetIsUserNoticeboardAdmin(IPrincipalManager principalManager, IConfigurationManager configurationManager, IRightsManager rightsManager, ICacheManager cacheManager)
        {
            _principalManager = principalManager;
            _configurationManager = configurationManager;
            _rightsManager = rightsManager;
            _cacheManager = cacheManager;
        }

        public Task<bool> ExecuteAsync()
        {
            var principal = _principalManager.GetCurrentPrincipal();
            if (principal == null)
            {
                return Task.FromResult(false);
            }

            // Because results are cached per principal id, a change to the admin list, to groups
            // or to roles is seen only once the cached value is replaced.
            return Task.FromResult(_cacheManager.ExecuteCached(() =>
            {
                var admins = _configurationManager.GetMeldeviaConfiguration(true).XPathSelectElement("/Config/Noticeboard/Administrators");
                // Entries that do not parse or are not positive are dropped: '12, 7,x,0' gives
                // [12, 7], and a missing element gives an empty list.
                var adminIds = (admins?.Value ?? "").Split(',').Select(x => int.TryParse(x, out var id) ? id : 0).Where(id => id > 0).ToList();
                return adminIds.Contains(principal.PrincipalID)
                    || _principalManager.GetUserGroups(principal.PrincipalID).Any(g => adminIds.Contains(g.PrincipalID))
                    || _rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.Modules_Global_Admin);
            }, CacheDuration.Long, CacheDuration.Short, $"IsUserNoticeboardAdmin_{principal.PrincipalID}"));
        }
    }
}
