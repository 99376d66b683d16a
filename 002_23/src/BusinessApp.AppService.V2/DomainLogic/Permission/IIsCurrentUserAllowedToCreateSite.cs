/*
 * Declares an asynchronous site-creation validation that takes only an instance id, with no site
 * id.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToCreateSite
    {
        Task ValidateAsync(int instanceId);
    }
}
