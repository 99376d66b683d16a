/*
 * Tells whether a named feature toggle is switched on, reading a comma-separated app setting
 * afresh on each call.
 */
using System;
using System.Linq;

namespace Briretro.BLL.Managers
{
    public class FeatureToggleManager : IFeatureToggleManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public FeatureToggleManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        // The active toggles are listed, comma separated, in the setting "ActiveFeatureToggles".
        public bool IsActive(string name)
        {
            var active = _appSettingsManager.GetAppSetting("ActiveFeatureToggles") ?? string.Empty;
            // Entries are trimmed and compared ignoring case, so "Foo, bar" activates "BAR"; a
            // missing setting becomes one empty entry, which matches only an empty name.
            return active.Split(',').Any(t => t.Trim().Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
