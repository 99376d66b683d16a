/*
 * Declares an asynchronous role-update validation that likewise takes only a site id.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToUpdateRoles
    {
        Task ValidateAsync(int siteId);
    }
}
