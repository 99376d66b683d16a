/*
 * Creates CSOM client contexts for the current user, for the app alone or for a search user, and
 * fetches the current user's token.
 */
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories
{
    public interface ISharepointContextFactory
    {
        ClientContext GetClientContext();
        ClientContext GetClientContext(string url);
        ClientContext GetAppOnlyClientContext();
        ClientContext GetAppOnlyClientContext(string url);
        ClientContext GetSearchUserClientContext(string url);
        string GetCurrentUserToken(string resource);
    }
}
