/*
 * Plain data with no logic: the participant count and limit, the waiting-list switch, the current
 * user's sign-up and admin flags, the next principal waiting, and a Status that defaults to
 * active.
 */
using Briretro.BLL.Objects;

namespace CourseManagement.BLL.Objects
{
    public class CourseInfo
    {
        public int InstanceId { get; set; }
        public int NumberOfParticipants { get; set; }
        public int MaxNumberOfParticipants { get; set; }
        public bool EnableWaitingList { get; set; }
        public bool CurrentUserIsSignedup { get; set; }
        public bool CurrentUserIsCourseAdmin { get; set; }
        public PrincipalDto NextOnWaitingList { get; set; }
        public UserInfo UserInfo { get; set; }
        public CourseStatus Status { get; set; }
    }
}
