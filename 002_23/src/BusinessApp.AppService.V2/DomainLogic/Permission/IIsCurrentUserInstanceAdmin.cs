/*
 * Pairs a ValidateAsync that returns no result with a GetAsync that returns a bool, both keyed by
 * instance id.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserInstanceAdmin
    {
        Task ValidateAsync(int instanceId);

        Task<bool> GetAsync(int instanceId);
    }
}
