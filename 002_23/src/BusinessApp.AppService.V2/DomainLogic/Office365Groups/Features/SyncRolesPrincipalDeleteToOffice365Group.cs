/*
 * Removes users from an Office 365 group's owners or members when a principal is taken off a site
 * role, unless another role on the same site still grants that access. The public SyncAsync
 * expands an Azure group principal into its users and passes the group along, so that group is
 * left out when checking the users' other memberships; a user principal is passed through alone.
 * The private SyncAsync handles the owner side and then the member side, checking each against the
 * database through the two UserHasOtherRole queries. A removed owner who still holds a member role
 * is added back as a member.
 */
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Features
{
    public class SyncRolesPrincipalDeleteToOffice365Group
    {
        private IBusinessAppUnitOfWork _buow;
        private GraphService _graphService;
        private IADManager _adManager;
        private IPrincipalManager _principalManager;

        public SyncRolesPrincipalDeleteToOffice365Group(IBusinessAppUnitOfWork buow, GraphService graphService, IADManager adManager, IPrincipalManager principalManager)
        {
            _buow = buow;
            _graphService = graphService;
            _adManager = adManager;
            _principalManager = principalManager;
        }

        /// <summary>
        /// groupBeingRemoved is set only when the principal being removed is an Azure group. It is
        /// filtered out of each user's group list so that this group's own link to a role is not
        /// counted as a remaining grant.
        /// </summary>
        private async Task SyncAsync(BA_SiteRole siteRole, IEnumerable<PrincipalDto> principalToRemoves, PrincipalDto groupBeingRemoved = null)
        {
            // The site must have an O365GroupId, because reading .Value throws otherwise.
            var groupId = siteRole.Site.O365GroupId.Value.ToString();
            IEnumerable<O365User> owners;
            if (siteRole.Role.IsModernSiteOwners)
            {
                owners = await _graphService.Groups.ListOwnersAsync(groupId);
                foreach (var principalToRemove in principalToRemoves)
                {
                    //removing users group owner role
                    var userAsOwner = owners.FirstOrDefault(x => x.UserPrincipalName.ToLower() == principalToRemove.LoginName.ToLower());

                    //get users other groups, excluding the current one (in case we are currently removing the group and not the user from this role)
                    var usersOtherGroups = _principalManager.GetUserGroups(principalToRemove.PrincipalID).Where(g => groupBeingRemoved == null || g.PrincipalID != groupBeingRemoved.PrincipalID);
                    // The user is removed only if they are actually an owner in the group and no
                    // owner role on the site still lists them, directly or through another group.
                    // The query does not exclude siteRole itself, so the principal must already be
                    // off this role in the database, or it counts as keeping access.
                    if (userAsOwner != null && !UserHasOtherRoleWithGroupOwnerPermissions(siteRole, principalToRemove.PrincipalID, usersOtherGroups))
                    {
                        //if the user doesnt have any other owner roles
                        await _graphService.Groups.RemoveOwnerAsync(groupId, userAsOwner);
                        // The member list is read again here rather than reused, so the check sees
                        // the group as it is after the owner removal. Comparing by Id avoids
                        // adding someone who is already a member.
                        if (UserHasOtherRoleWithGroupMemberPermissions(siteRole, principalToRemove.PrincipalID, usersOtherGroups) && !(await _graphService.Groups.ListMembersAsync(groupId)).Any(x => x.Id == userAsOwner.Id))
                        {
                            //if the user has another member role, add him to the group as member
                            await _graphService.Groups.AddMemberAsync(groupId, userAsOwner);
                        }
                    }
                }
            }
            if (siteRole.Role.IsModernSiteMembers)
            {
                var members = await _graphService.Groups.ListMembersAsync(groupId);
                foreach (var principalToRemove in principalToRemoves)
                {
                    //removing users group member role
                    var userAsMember = members.FirstOrDefault(x => x.UserPrincipalName.ToLower() == principalToRemove.LoginName.ToLower());

                    //get users other groups, excluding the current one (in case we are currently removing the group and not the user from this role)
                    var usersOtherGroups = _principalManager.GetUserGroups(principalToRemove.PrincipalID).Where(g => groupBeingRemoved == null || g.PrincipalID != groupBeingRemoved.PrincipalID);

                    // The user is removed only if they are in the group's member list read above
                    // and no member role on the site still lists them or one of their remaining
                    // groups.
                    if (userAsMember != null && !UserHasOtherRoleWithGroupMemberPermissions(siteRole, principalToRemove.PrincipalID, usersOtherGroups))
                    {
                        //if the user doesnt have any other member roles
                        await _graphService.Groups.RemoveMemberAsync(groupId, userAsMember);
                    }
                }
            }
        }

        public async Task SyncAsync(BA_SiteRole siteRole, PrincipalDto principalToRemove)
        {
            // An Azure group is expanded into its directory users, which are ensured as user
            // principals. No Enabled filter is applied here, so disabled accounts are also
            // considered for removal.
            if (principalToRemove.Type == Briretro.DAL.EF.DAL.PrincipalType.AzureGroup)
            {
                var grp = _adManager.GetGroupUsers(new[] { principalToRemove.GroupId.Value }).FirstOrDefault();
                var users = _principalManager.EnsurePrincipals(grp.Users.Select(u => new PrincipalDto { LoginName = u.PrincipalName, Type = Briretro.DAL.EF.DAL.PrincipalType.User }));
                await SyncAsync(siteRole, users, principalToRemove);
            }
            else
            {
                await SyncAsync(siteRole, new[] { principalToRemove });
            }
        }

        /// <summary>
        /// Returns true when any owner role on the same site lists the principal itself or any of
        /// the given group ids. Example: user 7 is in groups 20 and 30, and group 20 is being
        /// removed, so groupPrincipalIds is [30]; an owner role listing 7 or 30 keeps the
        /// ownership. The ids are collected into a plain list of ints before the query uses them.
        /// </summary>
        private bool UserHasOtherRoleWithGroupOwnerPermissions(BA_SiteRole siteRole, int principalId, IEnumerable<PrincipalDto> usersGroups)
        {
            var groupPrincipalIds = usersGroups.Select(g => g.PrincipalID).ToList();
            return _buow.GetRepository<BA_SiteRole>().Query()
                .Any(x => x.Site.Id == siteRole.Site.Id && x.Role.IsModernSiteOwners && x.SiteRolePrincipals.Any(srp => srp.BA_PrincipalPrincipalId == principalId || groupPrincipalIds.Any(ug => ug == srp.BA_PrincipalPrincipalId)));
        }

        /// <summary>
        /// Same check as the owner version but against member roles. SyncAsync also uses it to
        /// decide whether a removed owner should be added back as a member.
        /// </summary>
        private bool UserHasOtherRoleWithGroupMemberPermissions(BA_SiteRole siteRole, int principalId, IEnumerable<PrincipalDto> usersGroups)
        {
            var groupPrincipalIds = usersGroups.Select(g => g.PrincipalID).ToList();
            return _buow.GetRepository<BA_SiteRole>().Query()
                .Any(x => x.Site.Id == siteRole.Site.Id && x.Role.IsModernSiteMembers && x.SiteRolePrincipals.Any(srp => srp.BA_PrincipalPrincipalId == principalId || groupPrincipalIds.Any(ug => ug == srp.BA_PrincipalPrincipalId)));
        }
    }
}
