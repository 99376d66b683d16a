/*
 * Declares an asynchronous O365 group validation that also takes an instance id and a site id.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToCreateO365Group
    {
        Task ValidateAsync(int instanceId, int siteId);
    }
}
