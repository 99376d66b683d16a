/*
 * Contract for reading Azure AD users and groups: looking up one user or many by login name,
 * listing group members by group id, reading a user's role groups, checking membership, and
 * searching users or groups by text.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using Briretro.IL;

namespace Briretro.BLL.Managers
{
    // Users and groups of the tenant's Azure AD.
    public interface IADManager
    {
        AzureUser GetUser(string loginName);
        IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames);
        IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds);
        IEnumerable<Guid> UserRoles(string loginName);
        bool UserIsInRole(string loginName, IEnumerable<Guid> groupIds);
        IEnumerable<AzureUser> SearchUsers(string text);
        IEnumerable<AzureGroup> SearchGroups(string text);
    }
}
