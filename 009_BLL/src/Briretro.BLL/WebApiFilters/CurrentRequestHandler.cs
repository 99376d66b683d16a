using System.Linq;
using System.Net.Http;
using System.Runtime.Remoting.Messaging;
using System.Threading;
using System.Threading.Tasks;

namespace Briretro.BLL.WebApiFilters
{
    // Keeps the signed-in user's login (the header App Service authentication sets) for the rest of the request.
    public class CurrentRequestHandler : DelegatingHandler
    {
        public const string PrincipalHeader = "X-MS-CLIENT-PRINCIPAL-NAME";

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Set on every request, null without the header, so no login from an earlier request
            // carries over; the logical call context flows across awaits.
            CallContext.LogicalSetData(PrincipalHeader,
                request.Headers.TryGetValues(PrincipalHeader, out var values) ? values.FirstOrDefault() : null);
            return base.SendAsync(request, cancellationToken);
        }

        public static string CurrentLoginName => CallContext.LogicalGetData(PrincipalHeader) as string;
    }
}
