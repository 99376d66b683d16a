/*
 * Creates a Microsoft 365 group through GraphService after shortening its names. When Graph
 * rejects an attempt it retries with numbered nickname suffixes, and after ten failures it throws
 * one exception listing every error.
 */
using System;
using System.Threading.Tasks;
using Briretro.BLL.Utilities;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph;

namespace BusinessApp.AppService.V2.DomainLogic.Office365.MicrosoftGraph.Features
{
    public class CreateGroup
    {
        private GraphService _graphService;

        [Obsolete("This class will be deprecated as soon as there is valid tests around the SiteAction features.")]
        public CreateGroup(GraphService graphService)
        {
            _graphService = graphService;
        }

        public async Task<O365Group> CreateGroupAsync(string displayName, string mailNickname, bool isPrivate)
        {
            mailNickname = Utilities.MakeValidSharePointUrlPart(mailNickname);

            if (mailNickname.Length > 60)
                mailNickname = mailNickname.Substring(0, 60);

            if (displayName.Length > 250)
                displayName = displayName.Substring(0, 250);

            // The empty check comes after normalizing and cutting, so a nickname that normalizes
            // to nothing is refused before any call to Graph.
            if (string.IsNullOrWhiteSpace(mailNickname))
            {
                throw new Exception("Failed to create group. MailNickname is empty");
            }

            int retryCount = 10;
            string errorMessage = string.Empty;

            // Attempts use 'name', then 'name_1' up to 'name_9'. The suffix is added after the
            // 60-character cut, so a sent nickname can reach 62 characters. Only GraphException
            // triggers a retry; any other exception escapes at once.
            for (int retry = 0; retry < retryCount; retry++)
            {
                try
                {
                    // give mailnickname extension when in not on first retry
                    return await _graphService.Groups.CreateGroupAsync(
                        displayName,
                        mailNickname + (retry == 0 ? "" : "_" + retry),
                        isPrivate);
                }
                catch (GraphException ex)
                {
                    errorMessage += $"Creation retry {retry} error '{ex.Message}'.   ";
                }
            }

            throw new Exception("Failed to create group with mail nickname '" + mailNickname + "': " + errorMessage);
        }
    }
}
