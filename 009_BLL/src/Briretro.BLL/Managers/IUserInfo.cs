/*
 * Contract for the current user's login names, display name, department and location.
 */
namespace Briretro.BLL.Managers
{
    public interface IUserInfo
    {
        string LoginName { get; }
        string FullLoginName { get; }
        string DisplayName { get; }
        string Department { get; }
        string Location { get; }
    }
}
