using System;
using System.Collections.Generic;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Factories;
using Briretro.BLL.IoC;
using Briretro.BLL.WebApiFilters;
using Microsoft.SharePoint.Client.UserProfiles;

namespace Briretro.BLL.Managers
{
    // The current user is the one named in the request header X-MS-CLIENT-PRINCIPAL-NAME; no header, no user.
    // Display name, department and location come from the user's SharePoint profile (cached per user).
    public class UserInfo : IUserInfo
    {
        private readonly ICacheManager _cacheManager;
        private readonly ILogger _logger;

        public UserInfo(ICacheManager cacheManager, ILogger logger)
        {
            _cacheManager = cacheManager;
            _logger = logger;
        }

        public string LoginName => CurrentRequestHandler.CurrentLoginName;

        public string FullLoginName => LoginName == null ? null : "i:0#.f|membership|" + LoginName;

        /// <summary>
        /// Falls back to the login when the profile has no name or cannot be read.
        /// </summary>
        public string DisplayName => Profile("PreferredName") ?? LoginName;

        public string Department => Profile("Department") ?? string.Empty;

        /// <summary>
        /// SPS-Location first, then Office; empty when neither has a value.
        /// </summary>
        public string Location => Profile("SPS-Location") ?? Profile("Office") ?? string.Empty;

        private string Profile(string property)
        {
            var login = LoginName;
            if (string.IsNullOrEmpty(login))
            {
                return null;
            }

            try
            {
                // One profile load per lower-cased login per cache period; every property is then
                // read from that one dictionary.
                var properties = _cacheManager.ExecuteCached(() => LoadProfile(), CacheDuration.Medium, "UserProfile", login.ToLowerInvariant());
                // An empty property counts as missing, so the callers' fallbacks apply.
                return properties.TryGetValue(property, out var value) && !string.IsNullOrEmpty(value) ? value : null;
            }
            catch (Exception ex)
            {
                // Any failure gives null, and so the fallbacks, rather than failing the request.
                _logger.Warn("The SharePoint profile of " + login + " could not be read: " + ex.Message, ex, GetType().FullName);
                return null;
            }
        }

        // The factory acts as this user, so it is resolved here rather than injected (it depends on IUserInfo).
        private Dictionary<string, string> LoadProfile()
        {
            using (var ctx = Ioc.Resolve<ISharepointContextFactory>().GetClientContext())
            {
                var properties = new PeopleManager(ctx).GetMyProperties();
                ctx.Load(properties);
                ctx.ExecuteQueryRetry();
                // Property names are matched without regard to case.
                return new Dictionary<string, string>(properties.UserProfileProperties, StringComparer.OrdinalIgnoreCase);
            }
        }
    }
}
