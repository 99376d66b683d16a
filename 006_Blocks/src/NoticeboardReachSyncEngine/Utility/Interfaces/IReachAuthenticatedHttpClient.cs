/*
 * Sends a GET request to a given URL; the implementation adds credentials.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace NoticeboardReachSyncEngine.Utility.Interfaces
{
    public interface IReachAuthenticatedHttpClient
    {
        Task<HttpResponseMessage> Get(string url);
    }
}
