/*
 * Declares an asynchronous operation that applies a SiteMetadataUpdate.Command to the site with
 * the given id.
 */
using System.ComponentModel.DataAnnotations;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.Features.Sites
{
    public interface ISiteMetadataUpdate
    {
        Task UpdateAsync(int siteId, SiteMetadataUpdate.Command command);
    }
}
