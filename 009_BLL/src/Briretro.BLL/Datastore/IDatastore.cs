/*
 * Supplies a SharePoint client context and creates sites from creation properties.
 */
using Microsoft.Online.SharePoint.TenantAdministration;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Datastore
{
    public interface IDatastore
    {
        ClientContext GetContext();

        void Create(SiteCreationProperties siteCreationProperties);
    }
}
