/*
 * GetWebClient pairs a redirecting WebClient with a bearer header from GetAccessToken, which
 * caches tokens in one process-wide dictionary keyed by token endpoint and resource until five
 * minutes before they expire. The token is fetched when the client is built, not on each request.
 * Each cache miss does a blocking form POST, and concurrent misses may each fetch, with the last
 * write kept.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Briretro.BLL.Managers;
using Newtonsoft.Json.Linq;

namespace Briretro.BLL.Services
{
    // Web clients for Microsoft Graph with an app token from the Azure AD token endpoint (client credentials:
    // settings ClientId, ClientSecret, AzureTenantname, AzureAdBaseUrl); calls to https://graph.microsoft.com go to GraphBaseUrl.
    public class ADClientFactory
    {
        public const string GraphResource = "https://graph.microsoft.com";
        /// <summary>
        /// Static, so every instance shares it; the key is the token URL, a space and the resource,
        /// and the value is the token with its UTC reuse deadline.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<string, DateTime>> Tokens = new ConcurrentDictionary<string, Tuple<string, DateTime>>();
        private readonly IAppSettingsManager _appSettingsManager;

        public ADClientFactory(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public WebClient GetWebClient(string resource)
        {
            // Only URLs starting with GraphResource plus "/" are rewritten; with no GraphBaseUrl
            // setting the target equals the source, so nothing changes.
            var client = new GraphWebClient(GraphResource, (_appSettingsManager.GetAppSetting("GraphBaseUrl") ?? GraphResource).TrimEnd('/'));
            client.Encoding = Encoding.UTF8;
            // Trailing slashes are cut, so a resource with and without a final "/" shares one
            // cache entry.
            client.Headers[HttpRequestHeader.Authorization] = "Bearer " + GetAccessToken(resource.TrimEnd('/'));
            return client;
        }

        public string GetAccessToken(string resource)
        {
            var authority = (_appSettingsManager.GetAppSetting("AzureAdBaseUrl") ?? "https://login.microsoftonline.com").TrimEnd('/');
            // Builds "{authority}/{tenant}/oauth2/token"; the form below sends a resource
            // parameter rather than a scope.
            var url = $"{authority}/{_appSettingsManager.GetAppSetting("AzureTenantname")}/oauth2/token";
            // A cached token is reused only while its deadline is still ahead of now.
            if (Tokens.TryGetValue(url + " " + resource, out var cached) && cached.Item2 > DateTime.UtcNow)
            {
                return cached.Item1;
            }

            using (var client = new WebClient())
            {
                var form = new NameValueCollection
                {
                    ["grant_type"] = "client_credentials",
                    ["client_id"] = _appSettingsManager.ClientId,
                    ["client_secret"] = _appSettingsManager.GetAppSetting("ClientSecret"),
                    ["resource"] = resource
                };
                // UploadValues posts the form URL-encoded; a failing status throws WebException
                // before anything is cached.
                var answer = JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(url, form)));
                var token = (string)answer["access_token"];
                // Deadline is expires_in seconds (3600 if absent) minus five minutes: expires_in
                // 3599 at 12:00:00 UTC allows reuse until 12:54:59.
                Tokens[url + " " + resource] = Tuple.Create(token, DateTime.UtcNow.AddSeconds((int?)answer["expires_in"] ?? 3600).AddMinutes(-5));
                return token;
            }
        }

        // Sends requests for one base URL to another.
        private class GraphWebClient : WebClient
        {
            private readonly string _from;
            private readonly string _to;

            public GraphWebClient(string from, string to)
            {
                _from = from;
                _to = to;
            }

            protected override WebRequest GetWebRequest(Uri address)
            {
                var url = address.OriginalString;
                if (url.StartsWith(_from + "/", StringComparison.OrdinalIgnoreCase))
                {
                    // Path and query are kept: "{_from}/v1.0/me" becomes "{_to}/v1.0/me".
                    address = new Uri(_to + url.Substring(_from.Length));
                }

                return base.GetWebRequest(address);
            }
        }
    }
}
