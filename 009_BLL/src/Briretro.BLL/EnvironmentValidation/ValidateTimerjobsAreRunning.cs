using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Timerjobs;

namespace Briretro.BLL.EnvironmentValidation
{
    /// <summary>
    /// Checks how recently any timer job started, using the latest start time from the timer job
    /// repository. A start under 5 minutes ago is Success, under 60 minutes a Warning, and anything
    /// older a Failure. Example: a last start 42 minutes ago yields Warning with "Last timerjob run
    /// 42 minutes ago". If no job has ever started, the check fails with its own message.
    /// </summary>
    public class ValidateTimerjobsAreRunning : IEnvironmentValidation
    {
        private readonly IMeldeviaTimerJobRepository _meldeviaTimerJobRepository;

        public ValidateTimerjobsAreRunning(IMeldeviaTimerJobRepository meldeviaTimerJobRepository)
        {
            _meldeviaTimerJobRepository = meldeviaTimerJobRepository;
        }

        /// <summary>
        /// Returns null rather than an empty list, so no other check needs to pass first.
        /// </summary>
        public IEnumerable<Type> DependentValidations => null;
        public string TestName => "Are timerjobs running";
        public bool AnonymousContextAllowed => true;
        bool IEnvironmentValidation.ShouldRunInThisContext => true;
        public Func<IssueFixResult> FixIssue { get; }

        public EnvironmentValidationResult Run(bool isAnonymousContext)
        {
            // DefaultIfEmpty turns an empty history into MinValue, so Max does not throw; MinValue
            // then serves as the "never run" marker below.
            var lastRun = _meldeviaTimerJobRepository.GetInformations().Select(t => t.Started).DefaultIfEmpty(DateTimeOffset.MinValue).Max();

            if (lastRun == DateTimeOffset.MinValue)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed,
                                                       "Timerjobs has never run");
            }

            // Elapsed minutes are compared as a fraction and truncated only for the message, so
            // 4.9 minutes counts as Success and shows as 4.
            if ((DateTime.UtcNow - lastRun).TotalMinutes < 5)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Success,
                                                       $"Last timerjob run {(int) (DateTime.UtcNow - lastRun).TotalMinutes} minutes ago");
            }

            if ((DateTime.UtcNow - lastRun).TotalMinutes < 60)
            {
                return new EnvironmentValidationResult(EnvironmentValidationStatus.Warning,
                                                       $"Last timerjob run {(int) (DateTime.UtcNow - lastRun).TotalMinutes} minutes ago");
            }


            return new EnvironmentValidationResult(EnvironmentValidationStatus.Failed,
                                                   $"Timerjobs has not been running for {(int) (DateTime.UtcNow - lastRun).TotalMinutes} minutes");
        }
    }
}
