/*
 * Marker interface for event payloads that WebHooksInvoker serializes and posts.
 */
namespace Briretro.BLL.Events
{
    public interface IWebHook
    {
    }
}
