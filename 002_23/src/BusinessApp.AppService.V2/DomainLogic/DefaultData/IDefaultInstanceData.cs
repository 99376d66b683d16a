/*
 * Contract for default data tied to one app type and applied asynchronously to a given instance.
 */
using System.Threading.Tasks;
using BusinessApp.BLL.Util;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.DomainLogic.DefaultData
{
    public interface IDefaultInstanceData
    {
        AppType AppliesTo { get; }
        Task ApplyToAsync(BA_Instance instance);
    }
}
