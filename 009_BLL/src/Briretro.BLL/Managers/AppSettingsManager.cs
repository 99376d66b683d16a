using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;

namespace Briretro.BLL.Managers
{
    public class AppSettingsManager : IAppSettingsManager
    {
        public string AppUrl => GetAppSetting("AppUrl");

        public string ClientId => GetAppSetting("ClientId");

        // Widths (pixels) of the oEmbed variations and of the resized copies of uploaded images, smallest first.
        public IEnumerable<int> AllowedOembedSizes => List("AllowedOembedSizes").Select(int.Parse).OrderBy(s => s).ToList();

        /// <summary>
        /// Smallest first. An entry that is not an integer makes int.Parse throw on each read.
        /// </summary>
        public IList<int> AllowedFileSizes => List("AllowedFileSizes").Select(int.Parse).OrderBy(s => s).ToList();

        // Extensions as the image's MIME type names them: ".jpeg", ".png", ".gif".
        public IEnumerable<string> AllowedImageTypes => List("AllowedImageTypes").ToList();

        public string GetAppSetting(string key)
        {
            // Null when the key is missing.
            return ConfigurationManager.AppSettings[key];
        }

        public string GetConnectionString(string name)
        {
            // Null when no connection string has that name.
            return ConfigurationManager.ConnectionStrings[name]?.ConnectionString;
        }

        private IEnumerable<string> List(string key)
        {
            // A missing setting gives an empty list. Empty entries are dropped, then each entry is
            // trimmed.
            return (GetAppSetting(key) ?? "").Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim());
        }
    }
}
