/*
 * Builds site creation properties and reads or saves the datastore URL.
 */
using Microsoft.Online.SharePoint.TenantAdministration;

namespace Briretro.BLL.Datastore
{
    public interface IDatastoreConfiguration
    {
        SiteCreationProperties GetCreationProperties(string url);
        string GetSavedUrl();
        void SaveNewUrl(string url, string owner);
    }
}
