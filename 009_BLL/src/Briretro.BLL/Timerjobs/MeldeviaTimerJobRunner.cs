/*
 * Wraps one job with its schedule and last-run state. A caller polls ShouldRunNow and then calls
 * Execute; GetInformation and Update read and change the settings. All state sits behind one lock,
 * but the job runs outside it, so status reads and updates don't wait for a long run. The check
 * and the run are separate calls, so the caller must keep two threads from both starting a due
 * job. Settings start from the job's defaults.
 */
using System;
using Briretro.BLL.Managers;

namespace Briretro.BLL.Timerjobs
{
    public class MeldeviaTimerJobRunner
    {
        private readonly IMeldeviaTimerJob _job;
        private readonly ILogger _logger;
        private readonly object _lock = new object();
        /// <summary>
        /// New runners start enabled.
        /// </summary>
        private bool _enabled = true;
        private int _intervalInMinutes;
        private int _timeoutAfterHours;
        private bool _running;
        /// <summary>
        /// MinValue means never started, which ShouldRunNow treats as due at once.
        /// </summary>
        private DateTimeOffset _started = DateTimeOffset.MinValue;
        private DateTimeOffset _ended = DateTimeOffset.MinValue;
        private string _result;

        public MeldeviaTimerJobRunner(IMeldeviaTimerJob job, ILogger logger)
        {
            _job = job;
            _logger = logger;
            _intervalInMinutes = job.DefaultIntervalInMinutes;
            _timeoutAfterHours = job.TimeoutAfterHoursDefaultValue;
        }

        public string Name => _job.Name;

        // Due when enabled, not running (or running past its timeout), and never started or started an interval ago.
        public bool ShouldRunNow()
        {
            lock (_lock)
            {
                var now = DateTimeOffset.UtcNow;
                // A run older than its timeout no longer blocks: with a 2-hour timeout, a run
                // still marked running after 3 hours counts as due if the interval has passed. A
                // timeout of 0 never blocks.
                if (!_enabled || (_running && now - _started < TimeSpan.FromHours(_timeoutAfterHours)))
                {
                    return false;
                }

                // The interval counts from the last start, not the end: with 60 minutes, a start
                // at 10:00 and an end at 10:50, the job is due at 11:00.
                return _started == DateTimeOffset.MinValue || now - _started >= TimeSpan.FromMinutes(_intervalInMinutes);
            }
        }

        public void Execute()
        {
            lock (_lock)
            {
                _running = true;
                _started = DateTimeOffset.UtcNow;
            }

            string result;
            try
            {
                _job.Execute();
                result = "Succeeded";
            }
            catch (Exception ex)
            {
                // Failures are logged and kept as the result, so the runner never stays marked
                // running after an exception.
                _logger.Error($"Timer job {Name} failed", ex, null, "TimerJob");
                result = "Failed: " + ex.Message;
            }

            lock (_lock)
            {
                // Ended and result change only after a run, so during a run they still describe
                // the previous one.
                _running = false;
                _ended = DateTimeOffset.UtcNow;
                _result = result;
            }
        }

        public MeldeviaTimerjobDto GetInformation()
        {
            lock (_lock)
            {
                return new MeldeviaTimerjobDto
                {
                    Name = Name,
                    Enabled = _enabled,
                    IntervalInMinutes = _intervalInMinutes,
                    TimeoutAfterHours = _timeoutAfterHours,
                    Started = _started,
                    Ended = _ended,
                    Result = _result
                };
            }
        }

        public void Update(MeldeviaTimerJobRepository.MeldeviaTimerjobUpdateCommand command)
        {
            lock (_lock)
            {
                // No range check: an interval of 0 makes the job due on every poll once a run
                // finishes.
                _enabled = command.Enabled ?? _enabled;
                _intervalInMinutes = command.IntervalInMinutes ?? _intervalInMinutes;
                _timeoutAfterHours = command.TimeoutAfterHours ?? _timeoutAfterHours;
            }
        }
    }
}
