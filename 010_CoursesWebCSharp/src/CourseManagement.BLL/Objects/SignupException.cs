/*
 * Carries which sign-up rule failed: the constructor stores the ErrorType in Error and appends its
 * name to the message, so OnlyForPreInvited gives "Sign-up refused: OnlyForPreInvited".
 */
using System;

namespace CourseManagement.BLL.Objects
{
    // A sign-up the course's rules refuse.
    public class SignupException : Exception
    {
        public enum ErrorType
        {
            WaitingIsDisabled,
            RegistrationDeadlinePassed,
            OnlyForPreInvited,
            ExternalUsersNotAllowed,
            SignupNotAllowed
        }

        public SignupException(ErrorType error)
            : base("Sign-up refused: " + error)
        {
            Error = error;
        }

        public ErrorType Error { get; }
    }
}
