using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    // Settings the program writes itself (e.g. delta links of the directory sync), kept in the database.
    public interface ISqlSettingsManager
    {
        SqlSetting GetSettings(string key);
        /// <summary>
        /// Adds the key when it is missing, otherwise replaces its value.
        /// </summary>
        void AddOrUpdateSettings(string key, string value);
    }
}
