/*
 * Turns an existing group into a Team, or reads a group's Team, through Graph v1.0. Each call
 * takes an application-permission client from the injected factory. Both methods return the
 * deserialized O365Team when the response reports success. Otherwise they throw a GraphException
 * carrying the whole response, so callers see a refusal as an exception. Between calls the class
 * holds only the factory and the logger.
 */
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using Newtonsoft.Json;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    // The Team of an Office 365 group.
    public class GraphServiceTeams
    {
        private readonly IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
        private readonly ILogger _logger;

        public GraphServiceTeams(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, ILogger logger)
        {
            _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
            _logger = logger;
        }

        // Makes the group a Team; retryCount numbers the attempt (0 first) in the log.
        public async Task<O365Team> CreateTeamAsync(string groupId, string teamName, int retryCount)
        {
            // One is added for the log only, so the first try reads attempt 1; for example,
            // retryCount 2 logs attempt 3.
            _logger.Info("Creating team '" + teamName + "' for group '" + groupId + "', attempt " + (retryCount + 1) + ".");
            // The payload sets the team's name, lets members create and update channels, and
            // allows message editing and deleting.
            var payload = new
            {
                displayName = teamName,
                memberSettings = new { allowCreateUpdateChannels = true },
                messagingSettings = new { allowUserEditMessages = true, allowUserDeleteMessages = true }
            };
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // A PUT to /groups/{groupId}/team creates the Team on the existing group. groupId is
            // concatenated into the path exactly as given.
            var response = await graphClient.PutAsync<O365Team>(GraphVersion.V1_0, "/groups/" + groupId + "/team", content);
            if (response.Success)
            {
                return response.Content;
            }

            // Any unsuccessful response becomes a GraphException. This method does not retry; the
            // attempt number comes from the caller.
            throw new GraphException(response);
        }

        public async Task<O365Team> GetTeamAsync(string groupId)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // This is the same path as the create, read with GET, and it fails the same way.
            var response = await graphClient.GetAsync<O365Team>(GraphVersion.V1_0, "/groups/" + groupId + "/team");
            if (response.Success)
            {
                return response.Content;
            }

            throw new GraphException(response);
        }
    }
}
