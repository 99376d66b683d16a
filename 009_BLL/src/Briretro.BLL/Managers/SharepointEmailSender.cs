/*
 * Sends mail through SharePoint's Utility.SendEmail on an app-only client context. The site is the
 * SPHostUrl of the current web request, or the configured tenant URL otherwise, and an empty
 * sender is replaced by the configured sender address. Errors are logged and not rethrown, so
 * callers cannot tell whether a send failed.
 */
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public class SharepointEmailSender : IEmailSender
    {
        private readonly ISharepointContextFactory _sharepointContextFactory;
        private readonly ILogger _logger;
        private readonly string tenantSiteUrl, senderEmail;

        public SharepointEmailSender(IAppSettingsManager appSettingsManager,
            ISharepointContextFactory sharepointContextFactory,
            ILogger logger)
        {
            _sharepointContextFactory = sharepointContextFactory;
            _logger = logger;
            // Both settings are read once, at construction, so later changes to them are not
            // picked up by this instance.
            tenantSiteUrl = appSettingsManager.GetAppSetting("TenantSiteUrl");
            senderEmail = appSettingsManager.GetAppSetting("SenderEmail");
        }

        public void SendEmail(EmailSettings settings)
        {
            try
            {
                // The configured sender only fills in a missing From; if the setting is also
                // empty, From stays as given.
                if (settings.From == null || settings.From.Length == 0)
                {
                    if (!string.IsNullOrEmpty(senderEmail))
                    {
                        settings.From = senderEmail;
                    }
                }

                using (var ctx = GetClientContext())
                {
                    // An empty or null To is replaced by a list holding a single null entry
                    // instead of an empty list.
                    EmailProperties properties = new EmailProperties
                    {
                        AdditionalHeaders = settings.AdditionalHeaders,
                        Attachments = settings.Attachments,
                        BCC = settings.BCC,
                        Body = settings.Body,
                        CC = settings.CC,
                        From = settings.From,
                        Subject = settings.Subject,
                        To = settings.To != null && settings.To.Count() > 0 ? settings.To : new List<string> { null }
                    };

                    // In the SharePoint client model this call only queues the request; the mail
                    // goes out when the context executes on the next line.
                    Utility.SendEmail(ctx, properties);
                    ctx.ExecuteQueryRetry(7);
                }
            }
            catch (Exception ex)
            {
                // The log names the To recipients, else the BCC recipients, else none; the
                // exception itself is not passed to the logger, only its message.
                _logger.Error($"Error sending email to {string.Join(", ", settings.To ?? settings.BCC ?? new string[0])}. {ex.Message}", source: GetType().FullName);
            }
        }

        private ClientContext GetClientContext()
        {
            // Outside a web request HttpContext.Current is null, for example on a timer thread, so
            // the configured tenant site is used.
            string sharepointUrl = System.Web.HttpContext.Current?.Request?.QueryString["SPHostUrl"] ?? tenantSiteUrl;
            return _sharepointContextFactory.GetAppOnlyClientContext(sharepointUrl);
        }
    }
}
