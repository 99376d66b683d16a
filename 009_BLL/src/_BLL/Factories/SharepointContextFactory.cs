using System.Web;

namespace Briretro.BLL.Factories
{
    public class SharepointContextFactory : ISharepointContextFactory
    {
        // The signed-in user's access token, as App Service authentication passes it with the request.
        public string GetCurrentUserToken(string resource)
        {
            return HttpContext.Current?.Request.Headers["X-MS-TOKEN-AAD-ACCESS-TOKEN"];
        }
    }
}
