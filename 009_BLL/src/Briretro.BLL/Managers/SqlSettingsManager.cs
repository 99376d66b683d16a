/*
 * Reads and upserts key/value rows of SqlSetting, opening a fresh MeldeviaContainer context for
 * each call and disposing it before returning.
 */
using System;
using System.Linq;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    // Settings in the table SqlSetting; Date is the time of the last write.
    public class SqlSettingsManager : ISqlSettingsManager
    {
        public SqlSetting GetSettings(string key)
        {
            using (var db = new MeldeviaContainer())
            {
                // Null when no row has this key; if several rows share it, the first one the query
                // returns wins.
                return db.SqlSetting.FirstOrDefault(s => s.Key == key);
            }
        }

        public void AddOrUpdateSettings(string key, string value)
        {
            using (var db = new MeldeviaContainer())
            {
                // A missing key gets a new row added to the context, so the single SaveChanges
                // below either inserts or updates.
                var setting = db.SqlSetting.FirstOrDefault(s => s.Key == key) ?? db.SqlSetting.Add(new SqlSetting { Key = key });
                setting.Value = value;
                setting.Date = DateTime.Now;
                db.SaveChanges();
            }
        }
    }
}
