/*
 * Wraps SharePoint CSOM query execution in a linearly growing retry for throttling responses.
 */
using System.Net;
using System.Threading;
using Microsoft.SharePoint.Client;

namespace Briretro.BLL.Extensions.SharePoint
{
    public static class ClientContextExtensions
    {
        // Runs the batch; when SharePoint throttles (429 or 503) waits delay, 2*delay, ... ms and tries again.
        public static void ExecuteQueryRetry(this ClientRuntimeContext ctx, int retryCount = 10, int delay = 500)
        {
            // With the defaults it sleeps 500, 1000, up to 4500 ms after attempts 1 to 9. The
            // tenth throttled failure, or any other exception, propagates.
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    ctx.ExecuteQuery();
                    return;
                }
                catch (WebException e) when (attempt < retryCount && IsThrottled(e))
                {
                    Thread.Sleep(delay * attempt);
                }
            }
        }

        private static bool IsThrottled(WebException e)
        {
            // An exception with no HTTP response gives null, which does not count as throttling.
            var status = (e.Response as HttpWebResponse)?.StatusCode;
            return status == (HttpStatusCode)429 || status == HttpStatusCode.ServiceUnavailable;
        }
    }
}
