namespace Briretro.BLL.Managers
{
    // The database names its application (the app's ClientId) in the SqlSetting "MeldeviaApplication"; none named: its own.
    public class AppLifeCycleManager : IAppLifeCycleManager
    {
        public const string ApplicationSetting = "MeldeviaApplication";
        private readonly ISqlSettingsManager _sqlSettingsManager;
        private readonly IAppSettingsManager _appSettingsManager;

        public AppLifeCycleManager(ISqlSettingsManager sqlSettingsManager, IAppSettingsManager appSettingsManager)
        {
            _sqlSettingsManager = sqlSettingsManager;
            _appSettingsManager = appSettingsManager;
        }

        public bool DatabaseBelongsToCurrentMeldeviaApplication()
        {
            var owner = _sqlSettingsManager.GetSettings(ApplicationSetting)?.Value;
            return string.IsNullOrEmpty(owner) || string.Equals(owner.Trim(), _appSettingsManager.ClientId, System.StringComparison.OrdinalIgnoreCase);
        }
    }
}
