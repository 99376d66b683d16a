using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public class RightsManager : IRightsManager
    {
        private readonly IUserInfo _userInfo;
        private readonly IAppSettingsManager _appSettingsManager;

        public RightsManager(IUserInfo userInfo, IAppSettingsManager appSettingsManager)
        {
            _userInfo = userInfo;
            _appSettingsManager = appSettingsManager;
        }

        // The members of a role are listed, comma separated, in the setting "MeldeviaRole:{role}".
        public IEnumerable<MeldeviaRole> GetCurrentUserRoles()
        {
            var login = _userInfo.LoginName;
            if (string.IsNullOrEmpty(login))
            {
                return Enumerable.Empty<MeldeviaRole>();
            }

            return Enum.GetValues(typeof(MeldeviaRole)).Cast<MeldeviaRole>()
                .Where(role => (_appSettingsManager.GetAppSetting("MeldeviaRole:" + role) ?? string.Empty)
                    .Split(',').Any(m => m.Trim().Equals(login, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        public bool IsCurrentUserInAnyMeldeviaRole(params MeldeviaRole[] roles)
        {
            return GetCurrentUserRoles().Any(roles.Contains);
        }
    }
}
