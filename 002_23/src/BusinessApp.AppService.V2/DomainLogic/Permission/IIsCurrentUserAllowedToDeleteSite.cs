/*
 * Declares an asynchronous site-deletion validation scoped by the site id alone.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToDeleteSite
    {

        Task ValidateAsync(int siteId);
    }
}
