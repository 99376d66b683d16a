/*
 * Outcome of a validation's FixIssue delegate: a status, whose enum has only Success, and a
 * message.
 */
namespace Briretro.BLL.EnvironmentValidation
{
    public class IssueFixResult
    {
        public enum IssueFixStatus
        {
            Success
        }

        public IssueFixResult(IssueFixStatus status, string message)
        {
            Status = status;
            Message = message;
        }

        public IssueFixStatus Status { get; }
        public string Message { get; }
    }
}
