/*
 * Builds HttpClient wrappers for Graph calls that carry a bearer token from the Azure AD token
 * endpoint, got either by client credentials or by the password grant of a configured account.
 * Both public methods build a form with Form, then CreateAsync asks GetTokenAsync for a token,
 * which is served from a static cache until one minute before it expires. Each client's pipeline
 * runs through GraphBaseUrlHandler, which can send Graph requests to another base address. The
 * factory keeps every client it hands out and disposes them all in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using Newtonsoft.Json.Linq;

namespace BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph.Services
{
    // Graph clients with a bearer token from the Azure AD token endpoint (settings AzureAdBaseUrl and AzureTenantname):
    // application permissions by client credentials (ClientId, ClientSecret), delegated permissions as the service
    // account GraphUser/GraphUserPassword. Requests to https://graph.microsoft.com go to the setting GraphBaseUrl when set.
    public class GraphAuthenticatedHttpClientFactory : IGraphAuthenticatedHttpClientFactory
    {
        private const string GraphResource = "https://graph.microsoft.com";
        /// <summary>
        /// Access token and its UTC expiry, keyed by endpoint, grant type and user name; static, so
        /// factory instances share it, and ConcurrentDictionary lets concurrent requests read and
        /// write it, with the later write of two simultaneous fetches winning.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Tuple<string, DateTime>> Tokens = new ConcurrentDictionary<string, Tuple<string, DateTime>>();
        private readonly IAppSettingsManager _appSettingsManager;
        /// <summary>
        /// Every client created, so Dispose can release them; locked because CreateAsync can run on
        /// several threads at once.
        /// </summary>
        private readonly List<GraphHttpClient> _clients = new List<GraphHttpClient>();

        public GraphAuthenticatedHttpClientFactory(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public Task<GraphHttpClient> GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync()
        {
            return CreateAsync(Form("client_credentials"));
        }

        public Task<GraphHttpClient> GetGraphAuthenticatedHttpClientWithDelegatedPermissionsAsync()
        {
            // The password grant adds the service account to the same form; GetTokenAsync puts
            // this username in the cache key, so a changed GraphUser setting fetches a new token.
            var form = Form("password");
            form["username"] = _appSettingsManager.GetAppSetting("GraphUser");
            form["password"] = _appSettingsManager.GetAppSetting("GraphUserPassword");
            return CreateAsync(form);
        }

        private Dictionary<string, string> Form(string grantType)
        {
            // The fields of the OAuth2 token request; resource is GraphResource, so the token is
            // issued for Graph.
            return new Dictionary<string, string>
            {
                ["grant_type"] = grantType, ["client_id"] = _appSettingsManager.ClientId,
                ["client_secret"] = _appSettingsManager.GetAppSetting("ClientSecret"), ["resource"] = GraphResource
            };
        }

        private async Task<GraphHttpClient> CreateAsync(Dictionary<string, string> form)
        {
            var token = await GetTokenAsync(form);
            // The GraphBaseUrl setting is read for each new client, so a changed setting applies
            // to clients created afterwards.
            var http = new HttpClient(new GraphBaseUrlHandler(_appSettingsManager.GetAppSetting("GraphBaseUrl")));
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
            var client = new GraphHttpClient(http);
            lock (_clients)
            {
                _clients.Add(client);
            }

            return client;
        }

        private async Task<string> GetTokenAsync(Dictionary<string, string> form)
        {
            // Without AzureAdBaseUrl the public Azure AD login host is used; the trailing slash is
            // trimmed so base "b/" and tenant "t1" give "b/t1/oauth2/token".
            var endpoint = (_appSettingsManager.GetAppSetting("AzureAdBaseUrl") ?? "https://login.microsoftonline.com").TrimEnd('/')
                + "/" + _appSettingsManager.GetAppSetting("AzureTenantname") + "/oauth2/token";
            string user;
            // For example "E|client_credentials|" for application tokens and "E|password|u1" for
            // delegated ones, so the two kinds never share an entry.
            var key = endpoint + "|" + form["grant_type"] + "|" + (form.TryGetValue("username", out user) ? user : "");
            Tuple<string, DateTime> cached;
            // An entry counts only while its expiry lies ahead; expired entries stay and are
            // overwritten by the next fetch.
            if (Tokens.TryGetValue(key, out cached) && cached.Item2 > DateTime.UtcNow)
            {
                return cached.Item1;
            }

            using (var http = new HttpClient())
            {
                var response = await http.PostAsync(endpoint, new FormUrlEncodedContent(form));
                // The body is parsed before the status check so error_description can go into the
                // exception; a body that is not JSON makes Parse throw instead.
                var answer = JObject.Parse(await response.Content.ReadAsStringAsync());
                if (!response.IsSuccessStatusCode)
                {
                    throw new InvalidOperationException("Azure AD gave no Graph token: " + answer["error_description"]);
                }

                var token = (string)answer["access_token"];
                // Expiry is stored 60 seconds early so a token near its end is not handed out;
                // expires_in 3600 keeps it for 3540 seconds.
                Tokens[key] = Tuple.Create(token, DateTime.UtcNow.AddSeconds((int)answer["expires_in"] - 60));
                return token;
            }
        }

        public void Dispose()
        {
            lock (_clients)
            {
                // Clients created after Dispose go into the emptied list.
                _clients.ForEach(c => c.Dispose());
                _clients.Clear();
            }
        }

        // Sends Graph requests to the configured base URL instead of https://graph.microsoft.com.
        private class GraphBaseUrlHandler : DelegatingHandler
        {
            private readonly string _baseUrl;

            public GraphBaseUrlHandler(string baseUrl) : base(new HttpClientHandler())
            {
                // Null or empty means no rewrite; the trailing slash is trimmed because
                // PathAndQuery starts with '/'.
                _baseUrl = string.IsNullOrEmpty(baseUrl) ? null : baseUrl.TrimEnd('/');
            }

            protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
            {
                // Only URIs beginning with GraphResource and '/' are rewritten, ignoring case;
                // base B and GraphResource + "/v1.0/me?x=1" give B + "/v1.0/me?x=1", dropping the
                // request's scheme and host.
                if (_baseUrl != null && request.RequestUri.AbsoluteUri.StartsWith(GraphResource + "/", StringComparison.OrdinalIgnoreCase))
                {
                    request.RequestUri = new Uri(_baseUrl + request.RequestUri.PathAndQuery);
                }

                return base.SendAsync(request, cancellationToken);
            }
        }
    }
}
