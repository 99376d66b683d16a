/*
 * Creates a Team on an existing group through GraphService. On a Forbidden error it waits, checks
 * whether the team exists anyway, and otherwise tries again up to three more times.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using BusinessApp.AppService.V2.DomainLogic.MicrosoftGraph;
using Briretro.BLL.Managers;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;

namespace BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph.Features
{
    public class CreateTeam
    {
        private GraphService _graphService;
        private ILogger _logger;

        [Obsolete("This class will be deprecated as soon as there is valid tests around the SiteAction features.")]
        public CreateTeam(GraphService graphService, ILogger logger)
        {
            _graphService = graphService;
            _logger = logger;
        }

        public async Task<O365Team> CreateTeamAsync(string groupId, string teamName)
        {
            return await CreateTeamWithRetryAsync(groupId, teamName, 0);
        }

        /// <summary>
        /// retryCount counts retries already made and is passed along, incremented, by the
        /// recursion, so creation is attempted at most four times.
        /// </summary>
        private async Task<O365Team> CreateTeamWithRetryAsync(string groupId, string teamName, int retryCount = 0)
        {
            O365Team team = null;

            _logger.Info("Creating team for group '" + groupId + "'.");
            try
            {
                // teams is on 'create' state
                team = await _graphService.Teams.CreateTeamAsync(groupId, teamName, 0);
                _logger.Info("Team created");
                return team;
            }
            catch (GraphException ex)
            {
                // Only Forbidden is retried; other status codes, or Forbidden once three retries
                // are spent, are logged and rethrown. Waits grow 5000, 10000, then 15000 ms, about
                // 30 s in all, and Thread.Sleep blocks the thread meanwhile rather than awaiting.
                if (ex.StatusCode == System.Net.HttpStatusCode.Forbidden && retryCount < 3)
                {
                    retryCount++;
                    var delayInMs = retryCount * 5000;

                    _logger.Warn($"Team creation failed: {ex.ErrorMessage}. Retry in {delayInMs} milliseconds.");
                    System.Threading.Thread.Sleep(delayInMs);

                    try
                    {
                        _logger.Info("Checking Team creation even though there was an error.");
                        // A team found here is returned through the final return even though its
                        // creation call failed. A GraphException from this check leads to the next
                        // creation attempt, while other exceptions propagate.
                        team = await _graphService.Teams.GetTeamAsync(groupId);
                        _logger.Info($"Team was created.");
                    }
                    catch (GraphException getTeamException)
                    {
                        _logger.Info($"Team creation still unsuccesfull. Going for retry number {retryCount}. Message: {getTeamException.Message}");
                        return await CreateTeamWithRetryAsync(groupId, teamName, retryCount);
                    }
                }
                else
                {
                    _logger.Error("Team creation failed: " + ex.ErrorMessage + ".", ex);
                    throw;
                }
            }

            return team;
        }
    }
}
