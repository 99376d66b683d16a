using Briretro.BLL.WebApiFilters;

namespace Briretro.BLL.Managers
{
    // The current user is the one named in the request header X-MS-CLIENT-PRINCIPAL-NAME; no header, no user.
    public class UserInfo : IUserInfo
    {
        public string LoginName => CurrentRequestHandler.CurrentLoginName;

        public string FullLoginName => LoginName == null ? null : "i:0#.f|membership|" + LoginName;

        public string DisplayName => LoginName;

        public string Department => string.Empty;

        public string Location => string.Empty;
    }
}
