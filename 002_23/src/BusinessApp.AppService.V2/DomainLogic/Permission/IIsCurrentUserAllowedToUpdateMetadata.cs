/*
 * Declares an asynchronous metadata-update validation that takes only a site id.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToUpdateMetadata
    {

        Task ValidateAsync(int siteId);
    }
}
