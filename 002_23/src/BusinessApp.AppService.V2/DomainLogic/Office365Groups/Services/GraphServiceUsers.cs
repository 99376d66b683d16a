/*
 * Reads single users from Graph v1.0 with application permissions. It returns the parsed O365User,
 * or throws GraphException with the status and error text when Graph reports failure. GraphService
 * uses the principal-name lookup to find its configured user before changing group membership.
 */
using System.Threading.Tasks;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using Briretro.BLL.Managers;
using System.Web;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public class GraphServiceUsers
    {
        private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
        private readonly ILogger _logger;

        public GraphServiceUsers(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, ILogger logger)
        {
            _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
            _logger = logger;
        }

        public async Task<O365User> GetUserAsync(string userId)
        {
            GraphHttpClient httpClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // userId goes into the path unencoded, so it must already be URL-safe, such as an
            // object id.
            GraphHttpClientResponse<O365User> userResponse = await httpClient.GetAsync<O365User>(GraphVersion.V1_0, $"/users/{userId}");

            if (userResponse.Success)
                return userResponse.Content;
            else
                throw new GraphException(userResponse);
        }

        public async Task<O365User> GetUserByUserPrincipalNameAsync(string userPrincipalName)
        {
            GraphHttpClient httpClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // The principal name is URL-encoded, so '@' travels as '%40' and a space as '+'.
            GraphHttpClientResponse<O365User> userResponse = await httpClient.GetAsync<O365User>(GraphVersion.V1_0, "/users/" + HttpUtility.UrlEncode(userPrincipalName));

            if (userResponse.Success)
                return userResponse.Content;
            else
                throw new GraphException(userResponse);
        }
    }
}
