/*
 * A plain data holder for a user's id, display name, user principal name and mail, all strings.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects
{
    public class O365User
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public string Mail { get; set; }
    }
}
