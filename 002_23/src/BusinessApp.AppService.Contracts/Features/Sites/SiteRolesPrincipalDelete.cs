/*
 * Declares DeleteAsync, keyed by site, role and principal ids, with no result value.
 */
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.Features.Sites
{
    public interface ISiteRolesPrincipalsDelete
    {
        Task DeleteAsync(int siteId, int roleId, int principalId);
    }
}
