/*
 * Adds users to an Office 365 group's owners or members after a principal is added to a site role.
 * The public SyncAsync either expands an Azure group principal into its enabled users, ensured as
 * user principals, or wraps a single user principal. It then hands that list to the private
 * SyncAsync. For an owner role, each user not already an owner is added as owner; for a member
 * role, each user not already a member is added as member, with names matched case-insensitively.
 * A role with both flags runs both passes, owners first.
 */
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using BusinessApp.Model;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Features
{
    public class SyncRolesPrincipalPostToOffice365Group
    {
        private GraphService _graphService;
        private IADManager _adManager;
        private IPrincipalManager _principalManager;
        private IFeatureToggleManager _featureToggleManager;

        public SyncRolesPrincipalPostToOffice365Group(GraphService graphService, IADManager adManager, IPrincipalManager principalManager, IFeatureToggleManager featureToggleManager)
        {
            _graphService = graphService;
            _adManager = adManager;
            _principalManager = principalManager;
            _featureToggleManager = featureToggleManager;
        }

        private async Task SyncAsync(BA_SiteRole siteRole, IEnumerable<PrincipalDto> principalsToAdd)
        {
            // The site must have an O365GroupId, because reading .Value throws otherwise.
            var groupId = siteRole.Site.O365GroupId.Value.ToString();

            IEnumerable<O365User> owners, members;

            if (siteRole.Role.IsModernSiteOwners)
            {
                owners = await _graphService.Groups.ListOwnersAsync(groupId);
                members = await _graphService.Groups.ListMembersAsync(groupId);
                foreach (var principalToAdd in principalsToAdd)
                {
                    // The lowercased login name is compared against the owner list read before the
                    // loop.
                    if (owners.FirstOrDefault(x => x.UserPrincipalName.ToLower() == principalToAdd.LoginName.ToLower()) == null)
                    {//if not owner 
                        var user = await _graphService.Users.GetUserByUserPrincipalNameAsync(principalToAdd.LoginName);
                        await _graphService.Groups.AddOwnerAsync(groupId, user);
                    }
                }
            }

            if (siteRole.Role.IsModernSiteMembers)
            {
                //are owners not to be included in members list (feature)
                bool ownersCantBeMembers = _featureToggleManager.IsActive("BusinessAppOwnersCantBeMembers");

                // Owners are read again after the owner pass. With the toggle on, users just made
                // owners through a role that has both flags are then not also added as members.
                owners = await _graphService.Groups.ListOwnersAsync(groupId);
                members = await _graphService.Groups.ListMembersAsync(groupId);
                foreach (var principalToAdd in principalsToAdd)
                {
                    var member = members.FirstOrDefault(x => x.UserPrincipalName.ToLower() == principalToAdd.LoginName.ToLower());
                    var isOwner = owners.Any(x => x.UserPrincipalName.ToLower() == principalToAdd.LoginName.ToLower());
                    if (member == null && !(ownersCantBeMembers && isOwner))
                    {//if not member 
                        var user = await _graphService.Users.GetUserByUserPrincipalNameAsync(principalToAdd.LoginName);
                        await _graphService.Groups.AddMemberAsync(groupId, user);
                    }
                }
            }
        }

        public async Task SyncAsync(BA_SiteRole siteRole, PrincipalDto principalToAdd)
        {
            if (principalToAdd.Type == Briretro.DAL.EF.DAL.PrincipalType.AzureGroup)
            {
                // Only one group id is requested, so only the first result is used. Disabled
                // accounts are dropped before the users are ensured.
                var grp = _adManager.GetGroupUsers(new[] { principalToAdd.GroupId.Value }).FirstOrDefault();
                var users = _principalManager.EnsurePrincipals(grp.Users.Where(u => u.Enabled).Select(u => new PrincipalDto { LoginName = u.PrincipalName, Type = Briretro.DAL.EF.DAL.PrincipalType.User }));
                await SyncAsync(siteRole, users);
            }
            else
            {
                await SyncAsync(siteRole, new[] { principalToAdd });
            }
        }
    }
}
