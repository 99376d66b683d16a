/*
 * Builds URLs for the app's profile-image API, passing either an image URL or an account name plus
 * a SharePoint host URL, with each value URL-encoded.
 */
namespace Briretro.BLL.Managers
{
    using System.Web;
    using Microsoft.SharePoint.Client;
    using Microsoft.SharePoint.Client.UserProfiles;

    public class ProfilePictureManager
    {
        private readonly IAppSettingsManager _appSettingsManager;

        public ProfilePictureManager(IAppSettingsManager appSettingsManager)
        {
            _appSettingsManager = appSettingsManager;
        }

        public string GetProxyUrl(string profileImageUrl)
        {
            // No separator is added after AppUrl, so it must end with '/' for the path to be
            // valid.
            return $"{_appSettingsManager.AppUrl}api/meldevia/365/profileimage?url={HttpUtility.UrlEncode(profileImageUrl)}";
        }

        public string GetProxyUrl(string accountName, string spHostUrl)
        {
            return $"{_appSettingsManager.AppUrl}api/meldevia/365/profileimage?accountName={HttpUtility.UrlEncode(accountName)}&SPHostUrl={HttpUtility.UrlEncode(spHostUrl)}";
        }
    }
}
