/*
 * Same shape as the role defaults, but applied asynchronously to a BA_SiteType and tagged with its
 * target AppType.
 */
using BusinessApp.BLL.Util;
using BusinessApp.Model;
using System.Threading.Tasks;

namespace BusinessApp.AppService.V2.DomainLogic.DefaultData
{
    public interface IDefaultSiteTypeData
    {
        AppType AppliesTo { get; }

        Task ApplyToAsync(BA_SiteType siteType);
    }
}
