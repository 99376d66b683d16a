using System;
using System.Net;
using System.Web;
using Briretro.BLL.Managers;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Factories
{
    // Contexts on the host web (query string SPHostUrl, else setting TenantSiteUrl) or a given URL of the tenant (the host
    // of TenantSiteUrl or its my-site host; any other is refused): user contexts act as the signed-in user, app-only ones
    // as the app, search-user ones as setting SearchUserLoginName (empty: the app).
    public class SharepointContextFactory : ISharepointContextFactory
    {
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly IUserInfo _userInfo;

        public SharepointContextFactory(IAppSettingsManager appSettingsManager, IUserInfo userInfo)
        {
            _appSettingsManager = appSettingsManager;
            _userInfo = userInfo;
        }

        public ClientContext GetClientContext() => GetClientContext(HostUrl);

        public ClientContext GetClientContext(string url) => Create(url, _userInfo.LoginName);

        public ClientContext GetAppOnlyClientContext() => GetAppOnlyClientContext(HostUrl);

        public ClientContext GetAppOnlyClientContext(string url) => Create(url, null);

        public ClientContext GetSearchUserClientContext(string url) => Create(url, _appSettingsManager.GetAppSetting("SearchUserLoginName"));

        // The user's access token as App Service authentication passes it to the application.
        public string GetCurrentUserToken(string resource) => HttpContext.Current?.Request.Headers["X-MS-TOKEN-AAD-ACCESS-TOKEN"];

        /// <summary>
        /// The query string wins over the setting. Outside a request HttpContext.Current is null
        /// and the setting is used.
        /// </summary>
        private string HostUrl => HttpContext.Current?.Request.QueryString["SPHostUrl"] ?? _appSettingsManager.GetAppSetting("TenantSiteUrl");

        private ClientContext Create(string url, string loginName)
        {
            // TenantSiteUrl must be an absolute URL, or new Uri throws.
            var tenant = new Uri(_appSettingsManager.GetAppSetting("TenantSiteUrl")).Host;
            // The accepted hosts are the tenant host and its my-site form with "-my" before the
            // first dot, e.g. tenant.sharepoint.com and tenant-my.sharepoint.com. A relative or
            // unparsable URL is refused too.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Host != tenant && uri.Host != tenant.Insert(tenant.IndexOf('.'), "-my")))
            {
                throw new ArgumentException("Not a SharePoint URL of the tenant: " + url, nameof(url));
            }

            var ctx = new ClientContext(url);
            // With no login, no credentials are set, which the app-only case and an empty
            // SearchUserLoginName rely on.
            if (!string.IsNullOrEmpty(loginName))
            {
                ctx.Credentials = new NetworkCredential(loginName, "");
            }

            return ctx;
        }
    }
}
