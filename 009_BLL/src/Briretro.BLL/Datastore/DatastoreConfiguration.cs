/*
 * Stores and reads back the datastore site collection's URL and owner as SQL settings, and builds
 * the SharePoint creation properties for that site. The owner in the creation properties is read
 * from the same setting SaveNewUrl writes, so it is null while that setting is missing.
 */
using Briretro.BLL.Managers;
using Microsoft.Online.SharePoint.TenantAdministration;

namespace Briretro.BLL.Datastore
{
    // The Meldevia datastore site collection: its URL and owner are kept as SQL settings once it is created.
    public class DatastoreConfiguration : IDatastoreConfiguration
    {
        private const string UrlKey = "MeldeviaDatastoreUrl", OwnerKey = "MeldeviaDatastoreOwner";
        private readonly ISqlSettingsManager _sqlSettingsManager;

        public DatastoreConfiguration(ISqlSettingsManager sqlSettingsManager)
        {
            _sqlSettingsManager = sqlSettingsManager;
        }

        public SiteCreationProperties GetCreationProperties(string url)
        {
            return new SiteCreationProperties { Url = url, Title = "Meldevia datastore", Owner = _sqlSettingsManager.GetSettings(OwnerKey)?.Value, Template = "STS#3", Lcid = 1033 };
        }

        public string GetSavedUrl()
        {
            var url = _sqlSettingsManager.GetSettings(UrlKey)?.Value;
            // An empty stored value counts as no saved URL, so callers only have to check for
            // null.
            return string.IsNullOrEmpty(url) ? null : url;
        }

        public void SaveNewUrl(string url, string owner)
        {
            _sqlSettingsManager.AddOrUpdateSettings(UrlKey, url);
            _sqlSettingsManager.AddOrUpdateSettings(OwnerKey, owner);
        }
    }
}
