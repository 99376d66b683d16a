/*
 * Reads from the Reach service: connection test results, channels and groups, each as a
 * collection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Noticeboard.BLL.V3.Models.Integrations;

namespace Noticeboard.BLL.V3.Features.Integrations
{
    public interface IReachManager
    {
        Task<ICollection<ReachTestResult>> TestConnection();
        Task<ICollection<ReachChannel>> GetChannels();
        Task<ICollection<ReachGroup>> GetGroups();
    }
}
