/*
 * Declares the contract for an asynchronous site lookup that turns a SiteGet.Query into a
 * SiteResult.
 */
using System.Threading.Tasks;
using BusinessApp.AppService.V2.DomainLogic.DefaultData;
using BusinessApp.AppService.V2.ResponseModels;

namespace BusinessApp.AppService.V2.Features.Sites
{
    public interface ISiteGet
    {
        Task<SiteResult> GetAsync(SiteGet.Query query);
    }
}
