/*
 * Immutable pair of a validation's status and its message, as a validation's Run returns it.
 */
namespace Briretro.BLL.EnvironmentValidation
{
    public class EnvironmentValidationResult
    {
        public EnvironmentValidationResult(EnvironmentValidationStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public EnvironmentValidationStatus Status { get; }
        public string Message { get; }
    }
}
