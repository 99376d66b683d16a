/*
 * Contract for environment checks. Each check declares the checks it depends on, whether it may
 * run anonymously and an optional fix, and returns a result whose status is one of these values.
 */
using System;
using System.Collections.Generic;

namespace Briretro.BLL.EnvironmentValidation
{
    public enum EnvironmentValidationStatus
    {
        Failed,
        Success,
        Warning,
        UnhandledException,
        NotRunDueToFailureOfDependentTest,
        NotRunDueToInvalidDependentTest,
    }

    public interface IEnvironmentValidation
    {
        IEnumerable<Type> DependentValidations { get; }
        string TestName { get; }
        bool AnonymousContextAllowed { get; }
        EnvironmentValidationResult Run(bool isAnonymousContext);
        bool ShouldRunInThisContext { get; }
        Func<IssueFixResult> FixIssue { get; }
    }
}
