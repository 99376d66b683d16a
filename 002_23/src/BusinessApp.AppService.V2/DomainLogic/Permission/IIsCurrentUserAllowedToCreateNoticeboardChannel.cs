/*
 * Declares an asynchronous noticeboard-channel validation scoped by both instance id and site id.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToCreateNoticeboardChannel
    {
        Task ValidateAsync(int instanceId, int siteId);
    }
}
