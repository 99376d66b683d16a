namespace Briretro.BLL.Managers
{
    public interface IAppSettingsManager
    {
        string AppUrl { get; }
        string ClientId { get; }
        string GetAppSetting(string key);
        string GetConnectionString(string name);
    }
}
