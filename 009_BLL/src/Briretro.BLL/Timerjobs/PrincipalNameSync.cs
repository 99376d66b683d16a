/*
 * Runs every 40 minutes by default and performs a full-scan synchronization of all users through
 * the principal synchronizer. When the SyncronizeAllUsersPercent app setting exists, its value is
 * parsed as an integer and passed to that synchronization; otherwise the parameterless overload is
 * used.
 */
using Briretro.BLL.ADSync;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Timerjobs
{
    public class PrincipalNameSync : IMeldeviaTimerJob
    {
        private readonly PrincipalSyncronizer _principalSyncronizer;
        private readonly ADNameSynchronizer _adNameSynchronizer;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;
        private readonly IFeatureToggleManager _featureToggleManager;

        public string Name => GetType().Name;

        public int TimeoutAfterHoursDefaultValue => 2;

        public int DefaultIntervalInMinutes => 40;

        public PrincipalNameSync(PrincipalSyncronizer principalSyncronizer, ADNameSynchronizer adNameSynchronizer, IAppSettingsManager appSettingsManager, ILogger logger, IFeatureToggleManager featureToggleManager, IConfigurationManager configurationManager)
        {
            _principalSyncronizer = principalSyncronizer;
            _adNameSynchronizer = adNameSynchronizer;
            _appSettingsManager = appSettingsManager;
            _logger = logger;
            _featureToggleManager = featureToggleManager;
        }

        public void Execute()
        {
            _logger.Info("Using normal full scan sync");
            // Only a missing (null) setting falls back to the parameterless call. A value such as
            // "25" passes 25, while an empty or non-numeric value makes int.Parse throw and ends
            // the run.
            if (_appSettingsManager.GetAppSetting("SyncronizeAllUsersPercent") != null)
            {
                _principalSyncronizer.SyncronizeAllUsers(int.Parse(_appSettingsManager.GetAppSetting("SyncronizeAllUsersPercent")));
            }
            else
            {
                _principalSyncronizer.SyncronizeAllUsers();
            }
            
        }

    }
}
