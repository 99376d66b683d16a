/*
 * Contract for a scheduled job: its name, default run interval and timeout.
 */
namespace Briretro.BLL
{
    public interface IMeldeviaTimerJob
    {
        string Name { get; }
        int TimeoutAfterHoursDefaultValue { get; }
        void Execute();
        int DefaultIntervalInMinutes { get; }
    }
}
