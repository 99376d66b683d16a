/*
 * Declares a role default, tagged with the AppType it targets, that is applied synchronously to a
 * BA_Role.
 */
using BusinessApp.BLL.Util;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.DomainLogic.DefaultData
{
    public interface IDefaultRoleData
    {
        AppType AppliesTo { get; }

        void ApplyTo(BA_Role role);
    }
}
