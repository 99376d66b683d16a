using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Controllers
{
    // Clears the cached answers of one module (keys starting with the module's name, in any case) and the cached
    // Meldevia configuration; only for Meldevia administrators. A plain class that module controllers call, not a route.
    public class CacheController
    {
        private readonly ICacheManager _cacheManager;
        private readonly IRightsManager _rightsManager;
        private readonly IConfigurationManager _configurationManager;

        public CacheController(ICacheManager cacheManager, IRightsManager rightsManager, IConfigurationManager configurationManager)
        {
            _cacheManager = cacheManager;
            _rightsManager = rightsManager;
            _configurationManager = configurationManager;
        }

        public bool ClearModuleCache(string moduleName)
        {
            // Returns false and clears nothing for an empty name or for a caller without one of
            // these roles.
            if (string.IsNullOrEmpty(moduleName) || !_rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.Admin, MeldeviaRole.MeldeviaAdmin, MeldeviaRole.Admin_Global_Admin, MeldeviaRole.Modules_Global_Admin))
            {
                return false;
            }

            // Escaping makes dots and other regex characters in the name match literally, and (?i)
            // ignores case.
            _cacheManager.RemoveAll("(?i)" + System.Text.RegularExpressions.Regex.Escape(moduleName));
            _cacheManager.Remove("MeldeviaConfiguration");
            // Reloads the configuration straight after its cached copy is removed.
            _configurationManager.GetMeldeviaConfiguration(true);
            return true;
        }
    }
}
