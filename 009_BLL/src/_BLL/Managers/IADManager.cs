using System;
using System.Collections.Generic;

namespace Briretro.BLL.Managers
{
    // Azure AD (issue 5 writes the implementation). Only what BusinessApp (002) calls is declared here.
    public interface IADManager
    {
        IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds);
    }

    // A group with its users, as GetGroupUsers gives it.
    public class AzureGroup
    {
        public Guid Id { get; set; }
        public List<AzureUser> Users { get; set; }
    }

    public class AzureUser
    {
        public string PrincipalName { get; set; }
        public bool Enabled { get; set; }
    }
}
