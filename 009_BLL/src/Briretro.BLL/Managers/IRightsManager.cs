/*
 * Contract for the current user's Meldevia roles and for the display names of a login's member
 * groups.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IRightsManager
    {
        IEnumerable<MeldeviaRole> GetCurrentUserRoles();
        bool IsCurrentUserInAnyMeldeviaRole(params MeldeviaRole[] roles);
        IEnumerable<string> GetMemberGroupDisplayNames(string loginName);
    }
}
