/*
 * An Azure AD user account: object id, principal name, display name, mail, department and whether
 * it is enabled.
 */
using System;

namespace Briretro.BLL.Objects
{
    public class AzureUser
    {
        public Guid Id { get; set; }
        public string PrincipalName { get; set; }
        public string DisplayName { get; set; }
        public string Email { get; set; }
        public string Department { get; set; }
        public bool Enabled { get; set; }
    }
}
