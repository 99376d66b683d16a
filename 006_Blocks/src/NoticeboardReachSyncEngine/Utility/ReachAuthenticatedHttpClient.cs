/*
 * Builds a fresh request for each call and sends it on one shared HttpClient.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using NoticeboardReachSyncEngine.Utility.Interfaces;

namespace NoticeboardReachSyncEngine.Utility
{
    // Calls the Reach API with the key of setting ReachApiKey (header X-Api-Key).
    public class ReachAuthenticatedHttpClient : IReachAuthenticatedHttpClient
    {
        /// <summary>
        /// Shared by all instances. Per-call headers go on the request, so concurrent calls never
        /// share or overwrite each other's headers.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private readonly IAppSettingsManager _appSettingsManager;

        public ReachAuthenticatedHttpClient(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public Task<HttpResponseMessage> Get(string url)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, url);
            var key = _appSettingsManager.GetAppSetting("ReachApiKey");
            // With no setting, or an empty one, the request goes out without the header.
            if (!string.IsNullOrEmpty(key))
            {
                request.Headers.Add("X-Api-Key", key);
            }

            // A non-success status does not throw here; the caller checks the response and
            // disposes it.
            return Client.SendAsync(request);
        }
    }
}
