/*
 * Contract for principals, the users and groups the program keeps. It covers reading the current
 * and default principal, ensuring principals exist from a login name or DTO, fetching them by id,
 * searching users and groups with filters for externals, internals and Meldevia groups, mapping
 * group members, and saving, deleting or forgetting principals.
 */
using System;
using System.Collections.Generic;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public interface IPrincipalManager
    {
        int DefaultPrincipalId { get; }
        string DefaultPrincipalLoginName { get; }
        PrincipalDto GetCurrentPrincipal();
        IEnumerable<PrincipalDto> GetGroupPrincipals(Guid groupId);
        PrincipalDto EnsurePrincipal(string loginName);
        IEnumerable<PrincipalDto> EnsurePrincipals(IEnumerable<PrincipalDto> principals);
        PrincipalDto EnsurePrincipal(PrincipalDto principal);
        PrincipalDto GetPrincipalById(int id);
        /// <summary>
        /// By default the search includes external and internal users but leaves out Meldevia
        /// groups.
        /// </summary>
        IEnumerable<PrincipalDto> SearchPrincipals(string searchTerm, bool includeMeldeviaGroups = false, bool includeExternals = true, bool includeInternals = true);
        IEnumerable<PrincipalDto> SearchUsers(string searchTerm, bool includeExternals = true, bool includeInternals = true);
        IEnumerable<PrincipalDto> SearchGroups(string searchTerm, bool includeMeldeviaGroups = false);
        /// <summary>
        /// The login name defaults to an empty string, not null.
        /// </summary>
        IEnumerable<PrincipalDto> GetAuthors(string loginName = "");
        IEnumerable<PrincipalDto> GetPrincipalByIds(IEnumerable<int> principalIds);
        IEnumerable<PrincipalDto> GetUserGroups(int principalId);
        /// <summary>
        /// One overload takes a MeldeviaContainer from the caller; the other takes none.
        /// </summary>
        void MapGroupPrincipals(MeldeviaContainer db, int groupPrincipalId, IEnumerable<int> memberPrincipalIds);
        void MapGroupPrincipals(int groupPrincipalId, IEnumerable<int> memberPrincipalIds);
        PrincipalDto SavePrincipal(PrincipalDto principal);
        void DeletePrincipal(int principalId);
        IEnumerable<PrincipalDto> GetUserMeldeviaGroups(string loginName);
        bool UserIsInMeldeviaGroups(string loginName, IEnumerable<Guid> lookupGroupIds);
        bool ForgetUser(string loginName);
        bool SingleAdGroupSync(Guid groupId);
    }
}
