/*
 * Carries one administrator principal's id, login name, display name and email.
 */
namespace BusinessApp.BLL.Objects
{
    public class AdministratorDto
    {
        public int PrincipalId { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
    }
}
