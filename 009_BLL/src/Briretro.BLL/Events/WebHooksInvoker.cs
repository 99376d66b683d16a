/*
 * Delivers an event to each configured web hook endpoint in turn, logging rather than throwing
 * when one fails, so the rest still receive it. InvokeAsync runs the same delivery on a
 * thread-pool task without waiting for it.
 */
using System;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Newtonsoft.Json;

namespace Briretro.BLL.Events
{
    // Posts each event as JSON (header X-Meldevia-Event: its type name) to every URL of the setting "WebHookUrls" (comma separated).
    public class WebHooksInvoker : IWebHooksInvoker
    {
        public const string EventHeader = "X-Meldevia-Event";
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;

        public WebHooksInvoker(IAppSettingsManager appSettingsManager, ILogger logger)
        {
            _appSettingsManager = appSettingsManager;
            _logger = logger;
        }

        public void Invoke(IWebHook webHook)
        {
            // Blank entries are dropped, and a missing setting yields no URLs, so nothing is sent.
            var urls = (_appSettingsManager.GetAppSetting("WebHookUrls") ?? string.Empty).Split(',').Select(u => u.Trim()).Where(u => u.Length > 0);
            // The payload is serialized once and reused for every endpoint.
            var json = JsonConvert.SerializeObject(webHook);
            foreach (var url in urls)
            {
                try
                {
                    using (var client = new WebClient { Encoding = Encoding.UTF8 })
                    {
                        client.Headers[HttpRequestHeader.ContentType] = "application/json";
                        // The payload's runtime type name, not the interface name, lets receivers
                        // tell events apart.
                        client.Headers[EventHeader] = webHook.GetType().Name;
                        client.UploadString(url, json);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error($"Web hook {url} refused {webHook.GetType().Name}: {ex.Message}", ex, null, "WebHooks");
                }
            }
        }

        public void InvokeAsync(IWebHook webHook)
        {
            // Returns at once; the caller gets no signal of completion or error.
            Task.Run(() => Invoke(webHook));
        }
    }
}
