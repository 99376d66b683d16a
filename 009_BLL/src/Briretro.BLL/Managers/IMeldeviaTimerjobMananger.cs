/*
 * Contract for starting the timer jobs and registering extra partner jobs.
 */
namespace Briretro.BLL.Managers
{
    public interface IMeldeviaTimerjobMananger
    {
        void Start();
        void RegisterPartnerJob(IMeldeviaTimerJob job);
    }
}
