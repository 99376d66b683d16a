using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using Unity;

namespace Meldevia.Tests
{
    // Until the principal and AD managers of issue 5 are in the program: the same Principal table, read directly.
    // Delete this file when they are (nothing else refers to it).
    public static partial class BusinessAppData
    {
        static partial void RegisterMissingManagers()
        {
            if (!Ioc.Container.IsRegistered<IPrincipalManager>())
            {
                Ioc.Container.RegisterType<IPrincipalManager, TablePrincipals>();
            }

            if (!Ioc.Container.IsRegistered<IADManager>())
            {
                Ioc.Container.RegisterType<IADManager, TableGroups>();
            }
        }

        // Azure AD groups as the principal table maps them (group principal with GroupId, its members).
        private class TableGroups : IADManager
        {
            public IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds)
            {
                var ids = groupIds.Select(id => (Guid?)id).ToList();
                using (var db = new MeldeviaContainer())
                {
                    return db.Principal.Where(p => ids.Contains(p.GroupId)).ToList().Select(p => new AzureGroup
                    {
                        Id = p.GroupId.Value, Users = p.Members.Select(m => new AzureUser { PrincipalName = m.LoginName, Enabled = true }).ToList()
                    }).ToList();
                }
            }
        }

        // The Principal table as the principal manager would give it (only what BusinessApp calls).
        private class TablePrincipals : IPrincipalManager
        {
            private readonly IUserInfo _userInfo;

            public TablePrincipals(IUserInfo userInfo)
            {
                _userInfo = userInfo;
            }

            public int DefaultPrincipalId => 1;

            public PrincipalDto GetCurrentPrincipal() => string.IsNullOrEmpty(_userInfo.LoginName) ? null : EnsurePrincipal(_userInfo.LoginName);

            public PrincipalDto EnsurePrincipal(string loginName) => GetPrincipalById(PrincipalId(loginName));

            public PrincipalDto EnsurePrincipal(PrincipalDto principal) => principal.PrincipalID > 0 ? GetPrincipalById(principal.PrincipalID) : EnsurePrincipal(principal.LoginName);

            public IEnumerable<PrincipalDto> EnsurePrincipals(IEnumerable<PrincipalDto> principals) => principals.Select(EnsurePrincipal).ToList();

            public PrincipalDto GetPrincipalById(int id)
            {
                using (var db = new MeldeviaContainer())
                {
                    var principal = db.Principal.Find(id);
                    return principal == null ? null : new PrincipalDto(principal);
                }
            }

            public IEnumerable<PrincipalDto> GetUserGroups(int principalId)
            {
                using (var db = new MeldeviaContainer())
                {
                    return db.Principal.Where(p => p.Members.Any(m => m.PrincipalID == principalId)).ToList().Select(p => new PrincipalDto(p)).ToList();
                }
            }

            public string DefaultPrincipalLoginName => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> GetGroupPrincipals(Guid groupId) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> SearchPrincipals(string searchTerm, bool includeMeldeviaGroups = false, bool includeExternals = true, bool includeInternals = true) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> SearchUsers(string searchTerm, bool includeExternals = true, bool includeInternals = true) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> SearchGroups(string searchTerm, bool includeMeldeviaGroups = false) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> GetAuthors(string loginName = "") => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> GetPrincipalByIds(IEnumerable<int> principalIds) => throw new NotSupportedException();
            public void MapGroupPrincipals(MeldeviaContainer db, int groupPrincipalId, IEnumerable<int> memberPrincipalIds) => throw new NotSupportedException();
            public void MapGroupPrincipals(int groupPrincipalId, IEnumerable<int> memberPrincipalIds) => throw new NotSupportedException();
            public PrincipalDto SavePrincipal(PrincipalDto principal) => throw new NotSupportedException();
            public void DeletePrincipal(int principalId) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> GetUserMeldeviaGroups(string loginName) => throw new NotSupportedException();
            public bool UserIsInMeldeviaGroups(string loginName, IEnumerable<Guid> lookupGroupIds) => throw new NotSupportedException();
            public bool ForgetUser(string loginName) => throw new NotSupportedException();
            public bool SingleAdGroupSync(Guid groupId) => throw new NotSupportedException();
        }
    }
}
