using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    // The site collections Meldevia is installed in are listed, comma separated, in the setting "MeldeviaSiteCollections"
    // (none: TenantSiteUrl); modern ones of a site type in "MeldeviaSiteCollections:{siteType}". The database belongs to
    // this application unless its SqlSetting "MeldeviaApplicationClientId" names another application's ClientId.
    public class AppLifeCycleManager : IAppLifeCycleManager
    {
        public const string OwnerSettingKey = "MeldeviaApplicationClientId";
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ISqlSettingsManager _sqlSettingsManager;

        public AppLifeCycleManager(IAppSettingsManager appSettingsManager, ISqlSettingsManager sqlSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
            _sqlSettingsManager = sqlSettingsManager;
        }

        public IEnumerable<SiteCollectionDto> GetAllSitecollections()
        {
            var urls = _appSettingsManager.GetAppSetting("MeldeviaSiteCollections");
            // A blank or missing list falls back to TenantSiteUrl alone.
            return Sites(string.IsNullOrWhiteSpace(urls) ? _appSettingsManager.GetAppSetting("TenantSiteUrl") : urls);
        }

        public IEnumerable<SiteCollectionDto> GetModernSitecollections(string siteType)
        {
            // No fallback here: a missing setting gives an empty list.
            return Sites(_appSettingsManager.GetAppSetting("MeldeviaSiteCollections:" + siteType));
        }

        public bool DatabaseBelongsToCurrentMeldeviaApplication()
        {
            var owner = _sqlSettingsManager.GetSettings(OwnerSettingKey)?.Value;
            // A missing or empty owner setting counts as this application. The ClientId comparison
            // ignores case.
            return string.IsNullOrEmpty(owner) || owner.Equals(_appSettingsManager.ClientId, StringComparison.OrdinalIgnoreCase);
        }

        private static List<SiteCollectionDto> Sites(string urls)
        {
            return (urls ?? string.Empty).Split(',').Select(u => u.Trim().TrimEnd('/')).Where(u => u.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase).Select(u => new SiteCollectionDto { Url = u }).ToList();
        }
    }
}
