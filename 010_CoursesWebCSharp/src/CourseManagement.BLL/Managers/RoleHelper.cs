using System;
using System.Collections.Generic;
using System.Linq;
using BusinessApp.BLL.Objects;
using Newtonsoft.Json;

namespace CourseManagement.BLL.Managers
{
    /// <summary>
    /// Roles are looked up by internal name, "W365CM_" plus the DefaultRole member name, ignoring
    /// case.
    /// </summary>
    public class RoleHelper
    {
        /// <summary>
        /// check if the principal has a specific role
        /// </summary>
        /// <param name="principalId">the id of the current principal</param>
        /// <param name="siteRoles">list of all the roles</param>
        /// <param name="role">The specific role that should bee checked</param>
        /// <returns></returns>
        public static bool IsInSiteRole(int principalId, IEnumerable<SiteRoleDto> siteRoles, DefaultRole role)
        {
            string internalName = GetInternalRoleName(role);

            // The first matching role wins. A missing role becomes null, which the overload below
            // reports as not in the role.
            SiteRoleDto _role = siteRoles.FirstOrDefault(r => r.InternalName.Equals(internalName, StringComparison.InvariantCultureIgnoreCase));
            return IsInSiteRole(principalId, _role);
        }

        /// <summary>
        /// check if the principal has a specific role
        /// </summary>
        /// <param name="principalId">the id of the current principal</param>
        /// <param name="siteRole">the role to check if principal belongs</param>
        /// <returns></returns>
        public static bool IsInSiteRole(int principalId, SiteRoleDto siteRole)
        {
            // False when the role is null, has no principal list, or lists no principal with this
            // id.
            bool isInRole = false;
            if (siteRole != null)
            {
                var principals = siteRole.Principals;
                if (principals != null)
                {
                    foreach (var p in principals)
                    {
                        if (p.Id == principalId)
                        {
                            isInRole = true;
                            break;
                        }
                    }
                }
            }
            return isInRole;
        }

        /// <summary>
        /// get principals in a specific role
        /// </summary>
        /// <param name="siteRoles">list of all the roles</param>
        /// <param name="role">The specific role</param>
        /// <returns></returns>
        public static IEnumerable<SiteRolePrincipalDto> GetSiteRolePrincipals(IEnumerable<SiteRoleDto> siteRoles, DefaultRole role)
        {
            string internalName = GetInternalRoleName(role);
            SiteRoleDto _role = siteRoles.FirstOrDefault(r => r.InternalName.Equals(internalName, StringComparison.InvariantCultureIgnoreCase));
            // Null, not an empty sequence, when the role is missing; callers must check.
            return _role?.Principals;
        }

        public static string GetInternalRoleName(DefaultRole role)
        {
            // E.g. DefaultRole.Teacher gives "W365CM_Teacher".
            return $"W365CM_{role}";
        }

        /// <summary>
        /// default roles
        /// </summary>
        public enum DefaultRole
        {
            /// <summary>
            /// Renaming a member changes the internal name it looks up.
            /// </summary>
            RelevantFor,
            Mandatory,
            Organizer,
            Teacher,
            Participants,
            VisibleFor,
            WaitingList,
            Attended
        }

        /// <summary>
        /// Mask values for permissions
        /// </summary>
        public enum PermissionMask : ulong
        {
            /// <summary>
            /// Each member is a whole permission mask held as a ulong.
            /// </summary>
            fullControl = 4611688150861814783UL
            , designer = 1856438737919UL
            , contributer = 1856436900591UL
            , limitedRead = 196641UL
        }
    }
}
