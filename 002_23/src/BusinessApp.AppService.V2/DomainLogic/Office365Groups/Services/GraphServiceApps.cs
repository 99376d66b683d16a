/*
 * Wraps the Teams app catalog in Microsoft Graph: listing apps, fetching one app, deleting it, and
 * publishing or updating it from a zipped package. Each method asks the factory for a client with
 * delegated permissions, sends one v1.0 request, and turns an unsuccessful response into a
 * GraphException. Only the list and get calls return content.
 */
using System.Net.Http;
using System.IO;
using System.Collections.Generic;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using System.Linq;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public class GraphServiceApps
    {
        /// <summary>
        /// A fresh delegated-permission client is requested from this factory at the start of each
        /// call rather than kept in a field.
        /// </summary>
        private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
        private readonly ILogger _logger;

        public GraphServiceApps(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory,
            ILogger logger)
        {
            _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// When filterToOrganization is true, an OData filter on distributionMethod 'organization'
        /// is appended; when false, the endpoint's unfiltered list is asked for. The Value of that
        /// single response is returned.
        /// </summary>
        public async Task<IEnumerable<O365App>> ListAppsAsync(bool filterToOrganization)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithDelegatedPermissionsAsync();
            var response = await graphClient.GetAsync<GraphListResponse<O365App>>(GraphVersion.V1_0, "/appCatalogs/teamsApps" + (filterToOrganization ? "?$filter=distributionMethod eq 'organization'" : ""));
            if (response.Success)
            {
                return response.Content.Value;
            }
            throw new GraphException(response);
        }

        /// <summary>
        /// Fetches through an id filter on the collection rather than the item path, so an id with
        /// no match gives null from FirstOrDefault instead of an error. The appId goes into the
        /// filter text as given.
        /// </summary>
        public async Task<O365App> GetAppAsync(string appId)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithDelegatedPermissionsAsync();
            var response = await graphClient.GetAsync<GraphListResponse<O365App>>(GraphVersion.V1_0, "/appCatalogs/teamsApps?$filter=id%20eq%20'" + appId + "'");
            if (response.Success)
            {
                return response.Content.Value.FirstOrDefault();
            }
            throw new GraphException(response);
        }

        /// <summary>
        /// Deletes the app by its catalog path; success returns nothing, and any failure throws.
        /// </summary>
        public async Task DeleteAppAsync(string appId)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithDelegatedPermissionsAsync();
            var response = await graphClient.DeleteAsync(GraphVersion.V1_0, "/appCatalogs/teamsApps/" + appId);
            if (!response.Success)
            {
                throw new GraphException(response);
            }
        }

        /// <summary>
        /// Sends the caller's stream as the request body with a zip content type and a length taken
        /// from memoryStream.Length. On failure, only the status code and ErrorMessage go into the
        /// exception.
        /// </summary>
        public async Task PublishAsync(MemoryStream memoryStream)
        {
            var content = new StreamContent(memoryStream);
            content.Headers.Add("Content-type", "application/zip");
            content.Headers.Add("Content-length", memoryStream.Length.ToString());
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithDelegatedPermissionsAsync();
            var response = await graphClient.PostAsync(GraphVersion.V1_0, "/appCatalogs/teamsApps", content);
            if (!response.Success)
            {
                throw new GraphException(response.StatusCode, $"Could not publish Teams App '{response.ErrorMessage}'");
            }
        }

        /// <summary>
        /// Same body handling as PublishAsync, but PUT to the app's own path so the package of an
        /// existing app is replaced.
        /// </summary>
        public async Task UpdateAppAsync(string appId, MemoryStream memoryStream)
        {
            var content = new StreamContent(memoryStream);
            content.Headers.Add("Content-type", "application/zip");
            content.Headers.Add("Content-length", memoryStream.Length.ToString());
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithDelegatedPermissionsAsync();
            var response = await graphClient.PutAsync(GraphVersion.V1_0, "/appCatalogs/teamsApps/" + appId, content);
            if (!response.Success)
            {
                throw new GraphException(response.StatusCode, $"Could not update Teams App '{response.ErrorMessage}'");
            }
        }
    }
}
