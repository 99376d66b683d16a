/*
 * Outcome of a sign-up or cancel attempt: what was tried, whether it succeeded, which mails went
 * out, the principal's names, and an ErrorCodeNo.
 */
namespace CourseManagement.BLL.Objects
{
    public class SignupResponse
    {
        public enum ErrorCodeNo
        {
            /// <summary>
            /// This is the default value, so an ErrorCode that is never set reads as no error.
            /// </summary>
            None,
            ExistingUserInParticipantList,
            ExistingUserInWaitingList,
            MaxParticipantsReached,
            NoSMTP
        }

        public bool IsSignup { get; set; }
        public bool IsCancel { get; set; }
        public bool Success { get; set; }
        public bool AlreadySignedUp { get; set; }
        public bool CalendarInviteIsSend { get; set; }
        public bool MessageIsSend { get; set; }
        public string LoginName { get; set; }
        public string DisplayName { get; set; }
        public ErrorCodeNo ErrorCode { get; set; }
    }
}
