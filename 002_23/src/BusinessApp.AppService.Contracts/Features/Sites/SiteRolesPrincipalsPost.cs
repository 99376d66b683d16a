/*
 * Declares an asynchronous add for one site and role, taking its input as a
 * SiteRolesPrincipalsPost.Command and returning no value.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;
using BusinessApp.AppService.V2.DomainLogic.DefaultData;
using BusinessApp.AppService.V2.ResponseModels;

namespace BusinessApp.AppService.V2.Features.Sites
{
    public interface ISiteRolesPrincipalsPost
    {
        Task AddAsync(int siteId, int roleId, SiteRolesPrincipalsPost.Command command);
    }
}
