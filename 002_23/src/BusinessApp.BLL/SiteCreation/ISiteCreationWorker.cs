/*
 * Stores a requested site and returns the saved entity.
 */
using BusinessApp.BLL.Objects.Requests;
using BusinessApp.Model;

namespace BusinessApp.BLL.SiteCreation
{
    public interface ISiteCreationWorker
    {
        BA_Site Save(NewSiteRequest request);
    }
}
