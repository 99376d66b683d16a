/*
 * Hooks a module implements for two application startup stages.
 */
using System.Timers;

namespace Briretro.BLL.Configuration
{
    public interface IMeldeviaModule
    {
        void ApplicationStart();
        void ApplicationReady();
    }
}
