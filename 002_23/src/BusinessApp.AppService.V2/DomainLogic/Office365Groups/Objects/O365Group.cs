/*
 * A plain data holder for a group's id, display name, mail nickname, mail address and visibility,
 * all kept as strings.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects
{
    public class O365Group
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
        public string MailNickname { get; set; }
        public string Mail { get; set; }
        public string Visibility { get; set; }
    }
}
