/*
 * Pushes a site's owner and member role assignments from the database into an Office 365 group
 * through the Graph service. AddAsync loads the site's modern owner and member roles. It reads the
 * group's current owners and members once, then keeps those lists up to date in memory as it adds
 * people. GetUserOrGroupUsers expands each role principal into individual users, and an Azure
 * group becomes its enabled directory users. Owner roles are handled before member roles because,
 * when the BusinessAppOwnersCantBeMembers toggle is on, the member pass skips anyone already in
 * the owners list.
 */
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.DAL.EF.DAL;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Features
{
    public class AddUsersToGroup
    {
        private readonly IBusinessAppUnitOfWork _buow;
        private IPrincipalManager _principalManager;
        private readonly GraphService _graphService;
        private IADManager _adManager;
        private IFeatureToggleManager _featureToggleManager;

        public AddUsersToGroup(IBusinessAppUnitOfWork buow, IPrincipalManager principalManager, GraphService graphService, IADManager adManager, IFeatureToggleManager featureToggleManager)
        {
            _buow = buow;
            _principalManager = principalManager;
            _graphService = graphService;
            _adManager = adManager;
            _featureToggleManager = featureToggleManager;
        }

        public async Task AddAsync(string groupId, int siteId)
        {
            // A role with both flags goes through both branches below. Sorting descending on the
            // owner flag puts true before false, so all owner roles are processed first and the
            // owners list is complete before any member decision reads it.
            var siteRoles = _buow.GetRepository<BA_SiteRole>()
                .Query(x => x.SiteRolePrincipals, x => x.Role)
                .Where(x => x.Site.Id == siteId && (x.Role.IsModernSiteOwners || x.Role.IsModernSiteMembers)).OrderByDescending(x => x.Role.IsModernSiteOwners).ToList();
            // These lists are fetched once and then extended locally with each user added. A user
            // reached through several principals or roles is therefore added only once, with no
            // further Graph reads.
            var owners = (await _graphService.Groups.ListOwnersAsync(groupId)).ToList();
            var members = (await _graphService.Groups.ListMembersAsync(groupId)).ToList();
            foreach (var siteRole in siteRoles)
            {
                if (siteRole.Role.IsModernSiteOwners)
                {
                    //add groups and users from principals as owners if modern sites
                    foreach (var p in siteRole.SiteRolePrincipals)
                    {
                        var users = GetUserOrGroupUsers(p.BA_PrincipalPrincipalId);
                        foreach (var user in users)
                        {
                            // Principal names are compared case-insensitively by lowercasing both
                            // the Graph value and the login name.
                            if (!owners.Any(x => x.UserPrincipalName.ToLower() == user.LoginName.ToLower()))
                            {
                                var o365user = await _graphService.Users.GetUserByUserPrincipalNameAsync(user.LoginName);
                                await _graphService.Groups.AddOwnerAsync(groupId, o365user);
                                owners.Add(o365user);
                            }
                        }
                    }
                }

                if (siteRole.Role.IsModernSiteMembers)
                {
                    //are owners not to be included in members list (feature)
                    bool ownersCantBeMembers = _featureToggleManager.IsActive("BusinessAppOwnersCantBeMembers");
                    //add groups and users from principals as members if modern sites
                    foreach (var p in siteRole.SiteRolePrincipals)
                    {
                        var users = GetUserOrGroupUsers(p.BA_PrincipalPrincipalId);
                        foreach (var user in users)
                        {
                            var isOwner = owners.Any(x => x.UserPrincipalName.ToLower() == user.LoginName.ToLower());
                            //if not already member
                            if (!members.Any(x => x.UserPrincipalName.ToLower() == user.LoginName.ToLower()) && !(ownersCantBeMembers && isOwner))
                            {
                                var o365user = await _graphService.Users.GetUserByUserPrincipalNameAsync(user.LoginName);
                                await _graphService.Groups.AddMemberAsync(groupId, o365user);
                                members.Add(o365user);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Expands a principal id into users. An Azure group principal is ensured, its directory
        /// users are read through the AD manager, disabled accounts are dropped, and the rest are
        /// ensured as user principals. Any other principal type is returned as the single item. If
        /// GetGroupUsers returns nothing, or the group has no users, the list is empty.
        /// </summary>
        private List<Briretro.BLL.Objects.PrincipalDto> GetUserOrGroupUsers(int principalId)
        {
            var principal = _principalManager.GetPrincipalById(principalId);
            var users = new List<Briretro.BLL.Objects.PrincipalDto>();
            if (principal.Type == PrincipalType.AzureGroup)
            {
                var ensuredPrincipal = _principalManager.EnsurePrincipal(principal);
                // Only one group id is requested, so only the first result is used.
                var groupUsers = _adManager.GetGroupUsers(new[] { ensuredPrincipal.GroupId.Value }).FirstOrDefault();
                if (groupUsers != null && groupUsers.Users != null && groupUsers.Users.Any())
                {
                    users.AddRange(_principalManager.EnsurePrincipals(groupUsers.Users.Where(u => u.Enabled).Select(u => new Briretro.BLL.Objects.PrincipalDto { LoginName = u.PrincipalName, Type = PrincipalType.User })));
                }
            }
            else
            {
                users.Add(principal);
            }

            return users;
        }
    }
}
