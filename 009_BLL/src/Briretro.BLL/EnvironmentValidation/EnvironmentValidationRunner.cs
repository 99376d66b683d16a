/*
 * Orders and runs environment validations as a depth-first walk over their declared dependencies,
 * collecting one ValidationResult per visited validation into a shared list. Run selects the
 * validations for the context, keyed by type, and calls Visit for each. Visit first consults the
 * results list, so each validation runs once, and uses the path set to stop cycles. Fix looks the
 * validation up by type name among all validations, whether selected or not.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Briretro.BLL.EnvironmentValidation
{
    // Runs every registered validation that may run in this context, each after the validations it depends on. One that
    // depends on a validation which failed is not run; so is one that depends on a validation not run here (unknown,
    // left out in this context, or in a cycle). A validation that throws ends as UnhandledException.
    public class EnvironmentValidationRunner
    {
        private readonly IEnvironmentValidation[] _validations;

        public EnvironmentValidationRunner(IEnvironmentValidation[] validations)
        {
            _validations = validations;
        }

        public List<ValidationResult> Run(bool isAnonymousContext)
        {
            // ToDictionary throws ArgumentException if two selected validations share a runtime
            // type.
            var selected = _validations.Where(v => v.ShouldRunInThisContext && (!isAnonymousContext || v.AnonymousContextAllowed))
                .ToDictionary(v => v.GetType());
            var results = new List<ValidationResult>();
            foreach (var validation in selected.Values)
            {
                // Each root gets a fresh path set, but the results list is shared, so later roots
                // reuse outcomes already recorded.
                Visit(validation, selected, results, new HashSet<Type>(), isAnonymousContext);
            }

            return results;
        }

        // Runs the fix a validation offered in the last run; null when it offered none.
        public IssueFixResult Fix(string validationName)
        {
            return _validations.FirstOrDefault(v => v.GetType().Name == validationName)?.FixIssue?.Invoke();
        }

        private static ValidationResult Visit(IEnvironmentValidation validation, Dictionary<Type, IEnvironmentValidation> selected,
            List<ValidationResult> results, HashSet<Type> path, bool isAnonymousContext)
        {
            var done = results.FirstOrDefault(r => r.Type == validation.GetType());
            // If the validation is already done, its result is returned. If its type is already on
            // the path, that is a cycle: done is null here, so null is returned, and the caller
            // treats it as a dependency that is not run here.
            if (done != null || !path.Add(validation.GetType()))
            {
                return done;
            }

            EnvironmentValidationResult result = null;
            foreach (var dependency in validation.DependentValidations ?? Enumerable.Empty<Type>())
            {
                // A dependency outside the selection gives null without any recursion.
                var dependencyResult = selected.ContainsKey(dependency) ? Visit(selected[dependency], selected, results, path, isAnonymousContext) : null;
                if (dependencyResult == null)
                {
                    result = new EnvironmentValidationResult(EnvironmentValidationStatus.NotRunDueToInvalidDependentTest,
                        $"Not run: depends on {dependency.Name}, which is not run here");
                    break;
                }

                // Warning counts as passing. Any other status, including the NotRun ones and
                // UnhandledException, blocks the dependent.
                if (dependencyResult.Status != EnvironmentValidationStatus.Success && dependencyResult.Status != EnvironmentValidationStatus.Warning)
                {
                    result = new EnvironmentValidationResult(EnvironmentValidationStatus.NotRunDueToFailureOfDependentTest,
                        $"Not run: '{dependencyResult.TestName}' did not succeed");
                    break;
                }
            }

            if (result == null)
            {
                try
                {
                    result = validation.Run(isAnonymousContext);
                }
                catch (Exception ex)
                {
                    result = new EnvironmentValidationResult(EnvironmentValidationStatus.UnhandledException,
                        "Unhandled exception" + (isAnonymousContext ? "" : $": {ex.GetType().Name}: {ex.Message}"));
                }
            }

            // Leaving the path after the visit means only true ancestors count as a cycle.
            path.Remove(validation.GetType());
            var validationResult = new ValidationResult(validation, result);
            results.Add(validationResult);
            return validationResult;
        }

        public class ValidationResult
        {
            public ValidationResult(IEnvironmentValidation validation, EnvironmentValidationResult result)
            {
                Type = validation.GetType();
                TestName = validation.TestName;
                Status = result.Status;
                Message = result.Message;
                // CanFix reflects whether FixIssue is set at the moment the result is built.
                CanFix = validation.FixIssue != null;
            }

            internal Type Type { get; }
            public string Name => Type.Name;
            public string TestName { get; }
            public EnvironmentValidationStatus Status { get; }
            public string Message { get; }
            public bool CanFix { get; }
        }
    }
}
