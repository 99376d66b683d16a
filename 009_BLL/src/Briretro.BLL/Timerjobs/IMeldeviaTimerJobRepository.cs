/*
 * The registry of timer job runners: state snapshots, lookup by name, the runners themselves, and
 * partial changes to enabled, interval and timeout.
 */
using System.Collections.Generic;

namespace Briretro.BLL.Timerjobs
{
    public interface IMeldeviaTimerJobRepository
    {
        IEnumerable<MeldeviaTimerjobDto> GetInformations();
        MeldeviaTimerJobRunner GetTimerjobRunnerByName(string jobName);
        IEnumerable<MeldeviaTimerJobRunner> GetAllJobRunners();
        void UpdateJobInformation(string jobName, MeldeviaTimerJobRepository.MeldeviaTimerjobUpdateCommand command);
    }
}
