/*
 * Calls a web hook, either synchronously or through the asynchronous variant.
 */
using System.Net.Http;

namespace Briretro.BLL.Events
{
    public interface IWebHooksInvoker
    {
        void Invoke(IWebHook webHook);
        void InvokeAsync(IWebHook webHook);
    }
}
