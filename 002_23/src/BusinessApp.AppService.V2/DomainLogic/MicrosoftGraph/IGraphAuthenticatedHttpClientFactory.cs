using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph
{
    public interface IGraphAuthenticatedHttpClientFactory
    {
        /// <summary>
        /// Retrieves an authenticated HttpClient for making Microsoft Graph requests, using delegated permissions and a token acquired using the 
        /// 'on behalf of' flow for the current user
        /// </summary>
        Task<GraphHttpClient> GetGraphAuthenticatedHttpClientWithDelegatedPermissionsAsync();

        /// <summary>
        /// Retrieves an authenticated HttpClient for making Microsoft Graph requests, using application permissions and a token acquired using the 
        /// 'client credentials' flow
        /// </summary>
        Task<GraphHttpClient> GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();

        /// <summary>
        /// Dispose is declared here rather than inherited from IDisposable, so a using statement
        /// cannot take this interface type; call it explicitly.
        /// </summary>
        void Dispose();
    }
}
