/*
 * Calls the app's own timer-job endpoint once a minute, as an HTTP GET with the process's default
 * network credentials. The timer is static, so only the first Start in a process creates it.
 * Failures are logged, and the returned text is discarded by the timer handler.
 */
namespace Briretro.BLL.Managers
{
    using Microsoft.SharePoint.Client;
    using System.Net;
    using System;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Timers;

    public class SelfHostedTimerJobManager : IMeldeviaTimerjobMananger
    {
        private static Timer timer;
        private readonly ILogger _logger;
        private readonly IAppSettingsManager _appSettingsManager;

        public SelfHostedTimerJobManager(ILogger logger, IAppSettingsManager appSettingsManager)
        {
            _logger = logger;
            _appSettingsManager = appSettingsManager;
        }

        public void Start()
        {
            _logger.Info("SelfHostedTimerJob initialization started", source: "SelfHostedTimerJob");
            // A trailing '/' is added only when missing, so the appended path does not get a
            // double slash.
            string appUrl = string.Copy(_appSettingsManager.AppUrl);
            if (!appUrl.EndsWith("/"))
            {
                appUrl += "/";
            }

            StartTimerToInvokeUrl(appUrl + "api/meldevia/365/timerjob");
        }

        private void StartTimerToInvokeUrl(string url)
        {
            // A later Start with a different URL does not replace the existing timer.
            if (timer == null)
            {
                timer = new Timer();
                timer.Elapsed += ((sender, e) => InvokeEndpoint(url));
                // Interval is 60000 ms, so the first call comes a minute after Start rather than
                // immediately.
                timer.Interval = 60000;
                timer.Enabled = true;
            }
        }

        private string InvokeEndpoint(string url)
        {
            WebClient client = new WebClient();
            client.Headers.Add(HttpRequestHeader.ContentType, "application/json; charset=utf-8");

            client.Credentials = CredentialCache.DefaultNetworkCredentials;

            try
            {
                return client.DownloadString(url);
            }
            catch (Exception ex)
            {
                _logger.Error("SelfHostedTimerJob could not call " + url, ex, source: "SelfHostedTimerJob");
                return "Error: " + ex.ToString();
            }
        }

        /// <summary>
        /// Always throws NotSupportedException.
        /// </summary>
        [Obsolete("No longer implemented")]
        public void RegisterPartnerJob(IMeldeviaTimerJob job)
        {
            throw new NotSupportedException("No longer implemented");
        }
    }
}
