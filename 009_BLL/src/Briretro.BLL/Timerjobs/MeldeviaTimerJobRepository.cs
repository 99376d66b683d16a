/*
 * One runner is built per injected job at construction, and the list is never changed afterwards.
 * Callers find runners by case-insensitive name, read snapshots copied under each runner's lock,
 * or push partial settings updates. Settings live only in these in-memory runners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Timerjobs
{
    // Holds a runner for every timer job of the program, with its interval, timeout, last start/end and result.
    public class MeldeviaTimerJobRepository : IMeldeviaTimerJobRepository
    {
        private readonly List<MeldeviaTimerJobRunner> _runners;

        public MeldeviaTimerJobRepository(IMeldeviaTimerJob[] jobs, ILogger logger)
        {
            // Two jobs whose names differ only in case both get runners, but name lookups reach
            // only the first.
            _runners = jobs.Select(job => new MeldeviaTimerJobRunner(job, logger)).ToList();
        }

        public IEnumerable<MeldeviaTimerjobDto> GetInformations()
        {
            // ToList takes every snapshot now, not when the result is enumerated.
            return _runners.Select(r => r.GetInformation()).ToList();
        }

        public MeldeviaTimerJobRunner GetTimerjobRunnerByName(string jobName)
        {
            return _runners.FirstOrDefault(r => r.Name.Equals(jobName, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<MeldeviaTimerJobRunner> GetAllJobRunners()
        {
            return _runners;
        }

        public void UpdateJobInformation(string jobName, MeldeviaTimerjobUpdateCommand command)
        {
            var runner = GetTimerjobRunnerByName(jobName);
            if (runner == null)
            {
                // An unknown name throws instead of being ignored.
                throw new ArgumentException($"No timer job named {jobName}");
            }

            runner.Update(command);
        }

        /// <summary>
        /// A null field leaves the runner's current value unchanged.
        /// </summary>
        public class MeldeviaTimerjobUpdateCommand
        {
            public bool? Enabled { get; set; }
            public int? IntervalInMinutes { get; set; }
            public int? TimeoutAfterHours { get; set; }
        }
    }
}
