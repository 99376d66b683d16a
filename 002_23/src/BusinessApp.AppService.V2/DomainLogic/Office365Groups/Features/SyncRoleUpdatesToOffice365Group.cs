/*
 * For each given site that is tied to an Office 365 group, reads the site's principals on the
 * given role and decides, per principal, whether to add them to or remove them from the group's
 * owners and members. It then applies those decisions through the Graph groups service. The role's
 * IsModernSiteOwners and IsModernSiteMembers flags choose between adding and removing. A removal
 * is planned only when the principal holds no other role on the same site that carries the same
 * flag, which the two private query helpers check. The group's current members and owners are read
 * once per site before any change, and every add or remove is checked against that snapshot. Each
 * Graph change runs in its own try block, so a failure is logged as a warning and the remaining
 * changes still run.
 */
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;
using System.Threading.Tasks;
using System.Collections.Generic;
using BusinessApp.AppService.V2.DomainLogic.Principal;
using System;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services;
using BusinessApp.AppService.V2.DomainLogic.Office365Groups.Objects;
using System.Linq;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Features
{
    /// <summary>
    /// Keeps only its injected collaborators, so nothing carries over from one SyncAsync call to
    /// the next.
    /// </summary>
    public class SyncRoleUpdatesToOffice365Group
    {
        /// <summary>
        /// Serves both the site-role-principal query in SyncAsync and the two other-role checks
        /// below.
        /// </summary>
        private IBusinessAppUnitOfWork _uow;
        private GraphService _graphService;
        private IBusinessAppPrincipalManager _businessAppPrincipalManager;
        private ILogger _logger;

        public SyncRoleUpdatesToOffice365Group(IBusinessAppUnitOfWork uow,
            GraphService graphService,
            IBusinessAppPrincipalManager businessAppPrincipalManager,
            ILogger logger)
        {
            _uow = uow;
            _graphService = graphService;
            _businessAppPrincipalManager = businessAppPrincipalManager;
            _logger = logger;
        }

        /// <summary>
        /// True when the principal sits on another role of the same site, meaning a different
        /// RepositoryConfigRoleId, whose role has IsModernSiteOwners set. For example, a principal
        /// on roles A (owner flag) and B of one site keeps ownership when B is synced, because A is
        /// found.
        /// </summary>
        private bool UserHasOtherRoleWithGroupOwnerPermissions(BA_SiteRole siteRole, int principalId)
        {
            return _uow.GetRepository<BA_SiteRole>().Query()
                .Any(x => x.Site.Id == siteRole.Site.Id &&
                    x.Role.RepositoryConfigRoleId != siteRole.Role.RepositoryConfigRoleId &&
                    x.Role.IsModernSiteOwners &&
                    x.SiteRolePrincipals.Any(srp => srp.BA_PrincipalPrincipalId == principalId));
        }

        /// <summary>
        /// Same test as the owner check, but for roles with IsModernSiteMembers set. It keeps a
        /// principal in the group's members when another member-flagged role on the site still
        /// lists them.
        /// </summary>
        private bool UserHasOtherRoleWithGroupMemberPermissions(BA_SiteRole siteRole, int principalId)
        {
            return _uow.GetRepository<BA_SiteRole>().Query()
                .Any(x => x.Site.Id == siteRole.Site.Id &&
                    x.Role.RepositoryConfigRoleId != siteRole.Role.RepositoryConfigRoleId &&
                    x.Role.IsModernSiteMembers &&
                    x.SiteRolePrincipals.Any(srp => srp.BA_PrincipalPrincipalId == principalId));
        }

        /// <summary>
        /// Sites are handled one after another; an empty sequence, or sites with no O365GroupId,
        /// lead to no Graph calls at all.
        /// </summary>
        public async Task SyncAsync(BA_Role role, IEnumerable<BA_Site> sites)
        {
            foreach (var site in sites)
            {
                if (site.O365GroupId != null)
                {
                    // Get SiteRolePrincipals
                    var siteRolePrincipals = _uow.GetRepository<BA_SiteRolePrincipal>()
                        .Query(x => x.SiteRole, x => x.SiteRole.Site)
                        .Where(x => x.SiteRole.Site.Id == site.Id &&
                                    x.SiteRole.Role.RepositoryConfigRoleId == role.RepositoryConfigRoleId &&
                                    x.SiteRole.Site.O365GroupId != null).ToList();

                    // Prepare Owners and Members add|remove
                    var groupId = site.O365GroupId.Value.ToString();
                    // Four plans built from the database before Graph is touched. Only the two add
                    // lists skip a principal already planned.
                    var principalsToAddAsOwners = new List<PrincipalDto>();
                    var principalsToRemoveAsOwners = new List<PrincipalDto>();
                    var principalsToAddAsMembers = new List<PrincipalDto>();
                    var principalsToRemoveAsMembers = new List<PrincipalDto>();
                    // Each row yields at most one owner decision and one member decision for its
                    // principal.
                    foreach (var siteRolePrincipal in siteRolePrincipals)
                    {
                        // The returned DTO supplies the LoginName that the loops below compare
                        // with Graph's UserPrincipalName and use to look the user up.
                        var p = _businessAppPrincipalManager.EnsurePrincipal(new PrincipalDto { PrincipalID = siteRolePrincipal.BA_PrincipalPrincipalId });

                        // Owners
                        if (role.IsModernSiteOwners)
                        {
                            // Can be more that one role with IsModernSiteOwners, so best thing is to verify is already planned to be added
                            if (!principalsToAddAsOwners.Exists(x => x.PrincipalID == siteRolePrincipal.BA_PrincipalPrincipalId))
                            {
                                // With the check above, two rows for the same principal still give
                                // one planned owner add.
                                principalsToAddAsOwners.Add(p);
                            }
                        }
                        else if (!UserHasOtherRoleWithGroupOwnerPermissions(siteRolePrincipal.SiteRole, siteRolePrincipal.BA_PrincipalPrincipalId))
                        {
                            // A role without the owner flag takes ownership away unless another
                            // owner-flagged role on the site still covers this principal.
                            principalsToRemoveAsOwners.Add(p);
                        }

                        // Members
                        if (role.IsModernSiteMembers)
                        {
                            // Can be more that one role with IsModernSiteMembers, so best thing is to verify is already planned to be added
                            if (!principalsToAddAsMembers.Exists(x => x.PrincipalID == siteRolePrincipal.BA_PrincipalPrincipalId))
                            {
                                // Mirrors the owner case: a principal already queued is not queued
                                // a second time.
                                principalsToAddAsMembers.Add(p);
                            }
                        }
                        else if (!UserHasOtherRoleWithGroupMemberPermissions(siteRolePrincipal.SiteRole, siteRolePrincipal.BA_PrincipalPrincipalId))
                        {
                            // Membership is dropped only if no other member-flagged role on the
                            // site still lists the principal.
                            principalsToRemoveAsMembers.Add(p);
                        }
                    }

                    // Get Owners and Members from Office365 Groups
                    var members = await _graphService.Groups.ListMembersAsync(groupId);
                    // Both lists are read before any change below, so every later check sees the
                    // group as it was at this point, not as the adds and removes leave it.
                    var owners = await _graphService.Groups.ListOwnersAsync(groupId);

                    // Add Owners
                    foreach (var principalToAdd in principalsToAddAsOwners)
                    {
                        // A failed user lookup or Graph call for one principal is logged, and the
                        // loop moves on to the next principal.
                        try
                        {
                            // The user is looked up even when neither step below ends up calling
                            // Graph.
                            var user = await _graphService.Users.GetUserByUserPrincipalNameAsync(principalToAdd.LoginName);
                            // Names are compared in lower case on both sides. A principal listed
                            // as a member is taken out of members before being made owner, so they
                            // end up in owners rather than in both lists.
                            if (members.Any(x => x.UserPrincipalName.ToLower() == principalToAdd.LoginName.ToLower()))
                            {
                                // Remove first
                                await _graphService.Groups.RemoveMemberAsync(groupId, user);
                            }
                            // Skips the Graph call for someone who is already an owner.
                            if (!owners.Any(x => x.UserPrincipalName.ToLower() == principalToAdd.LoginName.ToLower()))
                            {
                                await _graphService.Groups.AddOwnerAsync(groupId, user);
                            }
                        }
                        catch (Exception ex)
                        {
                            // The warning is the only trace of the failure; the caller gets no
                            // exception.
                            _logger.Warn("Could not add group owner", ex);
                        }
                    }

                    // Remove Owners
                    foreach (var principalToRemove in principalsToRemoveAsOwners)
                    {
                        try
                        {
                            // Graph is called only for principals the snapshot lists as owners, so
                            // the user lookup is skipped for everyone else.
                            if (owners.Any(x => x.UserPrincipalName.ToLower() == principalToRemove.LoginName.ToLower()))
                            {
                                var user = await _graphService.Users.GetUserByUserPrincipalNameAsync(principalToRemove.LoginName);
                                await _graphService.Groups.RemoveOwnerAsync(groupId, user);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn("Could not remove group owner", ex);
                        }
                    }

                    // Add Members
                    foreach (var principalToAdd in principalsToAddAsMembers)
                    {
                        try
                        {
                            // An add is skipped when the snapshot already shows the principal as a
                            // member or as an owner.
                            if (!members.Any(x => x.UserPrincipalName.ToLower() == principalToAdd.LoginName.ToLower()) &&
                                !owners.Any(x => x.UserPrincipalName.ToLower() == principalToAdd.LoginName.ToLower()))
                            {
                                var user = await _graphService.Users.GetUserByUserPrincipalNameAsync(principalToAdd.LoginName);
                                await _graphService.Groups.AddMemberAsync(groupId, user);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn("Could not add group member", ex);
                        }
                    }

                    // Remove Members
                    foreach (var principalToRemove in principalsToRemoveAsMembers)
                    {
                        try
                        {
                            // Only principals the snapshot shows as members are looked up and
                            // removed.
                            if (members.Any(x => x.UserPrincipalName.ToLower() == principalToRemove.LoginName.ToLower()))
                            {
                                var user = await _graphService.Users.GetUserByUserPrincipalNameAsync(principalToRemove.LoginName);
                                await _graphService.Groups.RemoveMemberAsync(groupId, user);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Warn("Could not remove group member", ex);
                        }
                    }
                }
            }
        }
    }
}
