/*
 * Two flags with no logic; both are false until set.
 */
namespace CourseManagement.BLL.Objects
{
    public class UserInfo
    {
        public bool CanCreateSites { get; set; }
        public bool IsExternal { get; set; }
    }
}
