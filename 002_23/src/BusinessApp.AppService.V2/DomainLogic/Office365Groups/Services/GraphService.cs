using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph.Services;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using Newtonsoft.Json;
using Briretro.BLL.Managers;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
    /// <summary>
    /// Entry point to Graph's user, group, team and app operations. All of them share one client
    /// factory.
    /// </summary>
    public class GraphService : IDisposable
    {
        private IGraphAuthenticatedHttpClientFactory _graphAuthenticatedHttpClientFactory;
        private HttpClient _httpClientAppPermissions;
        private HttpClient _httpClientDelegatePermissions;

        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ILogger _logger;
        private readonly IFeatureToggleManager _featureToggleManager;

        public GraphService(IGraphAuthenticatedHttpClientFactory graphAuthenticatedHttpClientFactory, IAppSettingsManager appSettingsManager, ILogger logger, IFeatureToggleManager featureToggleManager)
        {
            _graphAuthenticatedHttpClientFactory = graphAuthenticatedHttpClientFactory;
            _appSettingsManager = appSettingsManager;
            _logger = logger;
            _featureToggleManager = featureToggleManager;
        }

        /// Gets the user principal name (UPN) of the user the app will act on behalf of
        public string GraphUserPrincipalNameForDelegatedPermissions
        {
            get { return _appSettingsManager.GetAppSetting("GraphUser"); }
        }

        /// Gets the password of the user the app will act on behalf of
        public string GraphUserPassword
        {
            get { return _appSettingsManager.GetAppSetting("GraphUserPassword"); }
        }

        // users
        private GraphServiceUsers _users;
        /// <summary>
        /// Created on first use and kept for this GraphService's lifetime. The same applies to
        /// Groups, Teams and Apps.
        /// </summary>
        public GraphServiceUsers Users
        {
            get
            {
                if (_users == null)
                    _users = new GraphServiceUsers(_graphAuthenticatedHttpClientFactory, _logger);
                return _users;
            }
        }

        // groups
        private GraphServiceGroups _groups;
        public GraphServiceGroups Groups
        {
            get
            {
                if (_groups == null)
                    _groups = new GraphServiceGroups(_graphAuthenticatedHttpClientFactory, _logger);
                return _groups;
            }
        }

        // teams
        private GraphServiceTeams _teams;
        public GraphServiceTeams Teams
        {
            get
            {
                if (_teams == null)
                    _teams = new GraphServiceTeams(_graphAuthenticatedHttpClientFactory, _logger);
                return _teams;
            }
        }

        // apps
        private GraphServiceApps _apps;
        public GraphServiceApps Apps
        {
            get
            {
                if (_apps == null)
                    _apps = new GraphServiceApps(_graphAuthenticatedHttpClientFactory, _logger);
                return _apps;
            }
        }

        /// <summary>
        /// In case that the GraphUser (defined in the configuration) is not an owner of the group, it will be added 
        /// as an owner. Returns true once the GraphUser is an owner of the group.
        /// </summary>
        public async Task<bool> EnsureGraphUserHasOwnerPermissions(string groupId)
        {
            if (!_featureToggleManager.IsActive("UseGraphUser"))
                return true;

            _logger.Info("Ensure GraphUser is owner of group '" + groupId + "'.");
            var graphUser = await Users.GetUserByUserPrincipalNameAsync(this.GraphUserPrincipalNameForDelegatedPermissions);

            // It could be that Microsoft Graph is adding itself as a member at this point, so members are removed
            var members = await Groups.ListMembersAsync(groupId);
            // Ids are compared case-insensitively. Membership is removed before the owner check,
            // and the code waits 5 seconds after each change before the next Graph read.
            if (members.Any(x => x.Id.ToLower() == graphUser.Id.ToLower()))
            {
                _logger.Info("Removing GraphUser as member of group '" + groupId + "'.");
                await Groups.RemoveMemberAsync(groupId, graphUser);
                System.Threading.Thread.Sleep(5000);
            }

            // Check if the current owners contain Microsoft Graph, if so nothing else needs to be done.
            var owners = await Groups.ListOwnersAsync(groupId);
            bool graphUserIsOwner = owners.Any(x => x.Id.ToLower() == graphUser.Id.ToLower());

            if (!graphUserIsOwner)
            {
                _logger.Info("Adding GraphUser as temporary owner of group '" + groupId + "'.");
                await Groups.AddOwnerAsync(groupId, graphUser);
                graphUserIsOwner = true;
                System.Threading.Thread.Sleep(5000);
            }
            else
                _logger.Info("GraphUser is already owner of group '" + groupId + "'.");

            return graphUserIsOwner;
        }

        /// <summary>
        /// Removes the owner (graph user) from the group after its access is not needed anymore
        /// </summary>
        public async Task RemoveGraphUser(string groupId)
        {
            if (!_featureToggleManager.IsActive("UseGraphUser"))
                return;

            _logger.Info("Checking if GraphUser should be removed as owner of group '" + groupId + "'.");
            var graphUser = await Users.GetUserByUserPrincipalNameAsync(this.GraphUserPrincipalNameForDelegatedPermissions);

            // Check if they Microsoft graph is still a member, then remove it if it is a member.
            var members = await Groups.ListMembersAsync(groupId);
            if (members.Any(x => x.Id.ToLower() == graphUser.Id.ToLower()))
            {
                _logger.Info("Removing GraphUser as member on group '" + groupId + "'.");
                await Groups.RemoveMemberAsync(groupId, graphUser);
                System.Threading.Thread.Sleep(5000);
            }

            // Make sure that the graph user only is removed when there is more than one owner
            var owners = await Groups.ListOwnersAsync(groupId);
            bool graphUserIsOwner = owners.Any(x => x.Id.ToLower() == graphUser.Id.ToLower());

            // Remove the graph user as owner only when it is an owner and not the only one
            if ((owners.Count() > 1) && (graphUserIsOwner))
            {
                _logger.Info("Removing GraphUser as owner on group '" + groupId + "'.");
                await Groups.RemoveOwnerAsync(groupId, graphUser);
                System.Threading.Thread.Sleep(5000);
            }
            else
            {
                _logger.Info("We cannot remove GraphUser because it is the only owner of group '" + groupId + ".");
            }
        }
    
        #region Dispose

        /// <summary>
        /// Disposes the factory and with it every client it created. GraphService cannot be used
        /// after this.
        /// </summary>
        public void Dispose()
        {
            _graphAuthenticatedHttpClientFactory.Dispose();
        }

        #endregion
    }
}
