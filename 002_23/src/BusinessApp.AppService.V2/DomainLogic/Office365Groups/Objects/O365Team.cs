/*
 * A plain data holder for a team's id, display name and web URL, all strings.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects
{
    public class O365Team
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string WebUrl { get; set; }
    }
}
