/*
 * Declares an asynchronous SP site validation keyed by the same instance and site ids.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToCreateSPSite
    {
        Task ValidateAsync(int instanceId, int siteId);
    }
}
