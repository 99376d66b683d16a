/*
 * Runs every 30 minutes by default and performs a full-scan synchronization of all database groups
 * through the principal synchronizer. The run is skipped, with a log entry, while the
 * DisablePrincipalSyncTimerJob feature toggle is active.
 */
using Briretro.BLL.ADSync;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Timerjobs
{
    public class PrincipalGroupingSync : IMeldeviaTimerJob
    {
        private readonly PrincipalSyncronizer _principalSyncronizer;
        private readonly ADGroupSynchronizer _adGroupSynchronizer;
        private readonly IFeatureToggleManager _featureToggleManager;
        private readonly ILogger _logger;

        public string Name => GetType().Name;

        public int TimeoutAfterHoursDefaultValue => 2;

        public int DefaultIntervalInMinutes => 30;

        public PrincipalGroupingSync(
            PrincipalSyncronizer principalSyncronizer,
            ADGroupSynchronizer adGroupSynchronizer,
            IFeatureToggleManager featureToggleManager,
            ILogger logger)
        {
            _principalSyncronizer = principalSyncronizer;
            _adGroupSynchronizer = adGroupSynchronizer;
            _featureToggleManager = featureToggleManager;
            _logger = logger;
        }

        public void Execute()
        {
            // The toggle is read at the start of every execution, so switching it takes effect
            // from the next scheduled run.
            if (_featureToggleManager.IsActive("DisablePrincipalSyncTimerJob"))
            {
                _logger.Info("Principal Grouping Sync disabled by feature toggle 'DisablePrincipalSyncTimerJob'");
                return;
            }

            {
                _logger.Info("Using normal full scan group sync");
                // Only the principal synchronizer's all-groups pass runs here.
                _principalSyncronizer.SyncronizeAllDbGroups();
            }
        }
    }
}
