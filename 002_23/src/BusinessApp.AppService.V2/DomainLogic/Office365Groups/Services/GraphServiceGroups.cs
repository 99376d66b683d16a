/*
 * Wraps Microsoft Graph operations on Office 365 (Unified) groups: reading one group, checking
 * that it exists, finding it by mail nickname, creating and deleting it, and adding, removing and
 * listing its owners and members. Each method gets an application-permission client from the
 * factory and sends v1.0 requests. Failures throw GraphException, except the status codes that
 * ExistsAsync turns into a result. Owner and member listings go through GetAllPagesAsync, so
 * callers get entries from every page rather than only the first. The add and remove calls use
 * only the Id of the O365User they are given.
 */
using System.Net.Http;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;
using System.Text;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    public class GraphServiceGroups
    {
        private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
        private readonly ILogger _logger;

        public GraphServiceGroups(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, 
            ILogger logger)
        {
            _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
            _logger = logger;
        }

        /// <summary>
        /// Returns the deserialized group, or throws on any unsuccessful status, including 404.
        /// </summary>
        public async Task<O365Group> GetGroupAsync(string groupId)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            var response = await graphClient.GetAsync<O365Group>(GraphVersion.V1_0, "/groups/" + groupId);
            if (response.Success)
            {
                return response.Content;
            }
            throw new GraphException(response);
        }

        /// <summary>
        /// Maps the response to a result: success or 403 Forbidden counts as existing, 404 NotFound
        /// as missing, and any other failure throws. For example, 403 gives true, 404 gives false,
        /// and 500 gives a GraphException.
        /// </summary>
        public async Task<bool> ExistsAsync(string groupId)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            var response = await graphClient.GetAsync<O365Group>(GraphVersion.V1_0, "/groups/" + groupId);
            if (response.Success)
            {
                return true;
            }
            if (response.StatusCode == HttpStatusCode.Forbidden)
            {
                return true;
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
            throw new GraphException(response);
        }
        /// <summary>
        /// The nickname is inserted into the filter as given, and the first match is returned. An
        /// empty result list becomes a NotFound GraphException whose message carries the serialized
        /// response body.
        /// </summary>
        public async Task<O365Group> GetGroupByMailNicknameAsync(string mailNickname)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            var response = await graphClient.GetAsync<GraphListResponse<O365Group>>(GraphVersion.V1_0, "/groups?$filter=mailNickname eq '" + mailNickname + "'");
            if (response.Success)
            {
                var group = response.Content.Value.FirstOrDefault();
                if (group == null)
                {
                    throw new GraphException(HttpStatusCode.NotFound, $"Could not find group with mailNickname '{mailNickname}': {JsonConvert.SerializeObject(response.Content)}");
                }
                return group;
            }
            throw new GraphException(response);
        }
        /// <summary>
        /// Builds a Unified group that is mail-enabled and not security-enabled, with a fixed
        /// description. Its visibility is "Private" when isPrivate is true and "Public" otherwise.
        /// </summary>
        public async Task<O365Group> CreateGroupAsync(string displayName, string mailNickname, bool isPrivate)
        {
            var payload = new
            {
                groupTypes = new[] { "Unified" },
                displayName = displayName,
                mailNickname = mailNickname,
                mailEnabled = true,
                securityEnabled = false,
                description = "Created by Meldevia Business Application",
                visibility = isPrivate ? "Private" : "Public"
            };
            // The anonymous payload is serialized to JSON, and those property names become the
            // request's field names.
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/json");
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            var response = await graphClient.PostAsync<O365Group>(GraphVersion.V1_0, "/groups", content);
            if (response.Success)
            {
                return response.Content;
            }
            throw new GraphException(response);
        }

        public async Task DeleteAsync(string groupId)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // Deletes the whole group by its path; any failure throws.
            var response = await graphClient.DeleteAsync(GraphVersion.V1_0, "/groups/" + groupId);
            if (!response.Success)
            {
                throw new GraphException(response);
            }
        }

        public async Task AddOwnerAsync(string groupId, O365User user)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // The body is an OData reference to the user's full Graph URL, built from GraphApiUrl
            // plus /users/{Id}, posted to the group's owners/$ref.
            var content = new StringContent("{'@odata.id': '" + graphClient.GraphApiUrl(GraphVersion.V1_0) + "/users/" + user.Id + "'}", Encoding.UTF8, "application/json");
            var response = await graphClient.PostAsync(GraphVersion.V1_0, "/groups/" + groupId + "/owners/$ref", content);
            if (!response.Success)
            {
                throw new GraphException(response);
            }
        }

        public async Task RemoveOwnerAsync(string groupId, O365User user)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // DELETE on owners/{Id}/$ref removes only the link between group and user; the user
            // object itself is untouched.
            var response = await graphClient.DeleteAsync(GraphVersion.V1_0, "/groups/" + groupId + "/owners/" + user.Id + "/$ref");
            if (!response.Success)
            {
                throw new GraphException(response);
            }
        }

        public async Task<IEnumerable<O365User>> ListOwnersAsync(string groupId)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // All pages are gathered before the success check, so a failure on any page throws
            // here.
            var response = await GetAllPagesAsync(graphClient, "/groups/" + groupId + "/owners");
            if (response.Success)
            {
                return response.Content.Value;
            }
            throw new GraphException(response);
        }

        public async Task AddMemberAsync(string groupId, O365User user)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // Same reference body as AddOwnerAsync, posted to members/$ref instead.
            var content = new StringContent("{'@odata.id': '" + graphClient.GraphApiUrl(GraphVersion.V1_0) + "/users/" + user.Id + "'}", Encoding.UTF8, "application/json");
            var response = await graphClient.PostAsync(GraphVersion.V1_0, "/groups/" + groupId + "/members/$ref", content);
            if (!response.Success)
            {
                throw new GraphException(response);
            }
        }

        public async Task RemoveMemberAsync(string groupId, O365User user)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // Unlinks the user from the group's members; the user account stays.
            var response = await graphClient.DeleteAsync(GraphVersion.V1_0, "/groups/" + groupId + "/members/" + user.Id + "/$ref");
            if (!response.Success)
            {
                throw new GraphException(response);
            }
        }

        public async Task<IEnumerable<O365User>> ListMembersAsync(string groupId)
        {
            var graphClient = await _graphAuthenticatedHttpClientFactory.GetGraphAuthenticatedHttpClientWithApplicationPermissionsAsync();
            // Reads every page of members, as ListOwnersAsync does for owners.
            var response = await GetAllPagesAsync(graphClient, "/groups/" + groupId + "/members");
            if (response.Success)
            {
                return response.Content.Value;
            }
            throw new GraphException(response);
        }

        // The list with every page of it: Graph answers a long list a page at a time, each naming the next in @odata.nextLink.
        private static async Task<GraphHttpClientResponse<GraphListResponse<O365User>>> GetAllPagesAsync(GraphHttpClient graphClient, string requestUri)
        {
            // The first response is kept, and its Value list collects the entries of every later
            // page.
            var response = await graphClient.GetAsync<GraphListResponse<O365User>>(GraphVersion.V1_0, requestUri);
            var page = response;
            // Paging continues while the last page succeeded and still names a next page.
            while (page.Success && page.Content.NextLink != null)
            {
                // The next link is absolute, so only its path and query are kept and the leading
                // "/v1.0" is cut off, since the call passes V1_0 separately as the first request
                // does. For example, "/v1.0/groups/g/members?$skiptoken=t" becomes
                // "/groups/g/members?$skiptoken=t".
                page = await graphClient.GetAsync<GraphListResponse<O365User>>(GraphVersion.V1_0, new Uri(page.Content.NextLink).PathAndQuery.Substring("/v1.0".Length));
                if (page.Success)
                {
                    // Entries are appended in page order, which needs Value to be a list that can
                    // grow.
                    response.Content.Value.AddRange(page.Content.Value);
                }
            }

            // If any page failed, that failed page is returned instead of the partial list, so the
            // caller throws with that page's error. When the first request fails, response and
            // page are the same object.
            return page.Success ? response : page;
        }
    }
}
