/*
 * Works out the current user's Meldevia roles from app settings and lists a login's Azure AD group
 * names through Microsoft Graph. Roles are recomputed on every call by checking each MeldeviaRole
 * value against its own setting. Group names are read page by page with a web client from the
 * factory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Objects;
using Briretro.BLL.Services;
using Newtonsoft.Json.Linq;

namespace Briretro.BLL.Managers
{
    public class RightsManager : IRightsManager
    {
        private readonly IUserInfo _userInfo;
        private readonly IAppSettingsManager _appSettingsManager;
        private readonly ADClientFactory _clientFactory;

        public RightsManager(IUserInfo userInfo, IAppSettingsManager appSettingsManager, ADClientFactory clientFactory)
        {
            _userInfo = userInfo;
            _appSettingsManager = appSettingsManager;
            _clientFactory = clientFactory;
        }

        // The members of a role are listed, comma separated, in the setting "MeldeviaRole:{role}".
        public IEnumerable<MeldeviaRole> GetCurrentUserRoles()
        {
            var login = _userInfo.LoginName;
            if (string.IsNullOrEmpty(login))
            {
                // A user without a login gets no roles, and no settings are read.
                return Enumerable.Empty<MeldeviaRole>();
            }

            // E.g. if setting MeldeviaRole:Admin is "user1, user2", login "USER2" gets Admin; the
            // key uses the enum value's name.
            return Enum.GetValues(typeof(MeldeviaRole)).Cast<MeldeviaRole>()
                .Where(role => (_appSettingsManager.GetAppSetting("MeldeviaRole:" + role) ?? string.Empty)
                    .Split(',').Any(m => m.Trim().Equals(login, StringComparison.OrdinalIgnoreCase)))
                .ToList();
        }

        public bool IsCurrentUserInAnyMeldeviaRole(params MeldeviaRole[] roles)
        {
            // True if any current role is among those given; passing no roles gives false.
            return GetCurrentUserRoles().Any(roles.Contains);
        }

        // The display names of the Azure AD groups the user is a member of, directly or through nested groups (Graph).
        public IEnumerable<string> GetMemberGroupDisplayNames(string loginName)
        {
            var names = new List<string>();
            // The login is URL-escaped into the path, and $select limits each entry to its id and
            // display name.
            var url = $"{ADClientFactory.GraphResource}/v1.0/users/{Uri.EscapeDataString(loginName)}/transitiveMemberOf?$select=id,displayName";
            while (url != null)
            {
                // A new client is taken from the factory for each page and disposed after that
                // page.
                using (var client = _clientFactory.GetWebClient(ADClientFactory.GraphResource))
                {
                    var page = JObject.Parse(client.DownloadString(url));
                    // transitiveMemberOf can also return directory roles and other objects; only
                    // entries typed as groups are kept.
                    names.AddRange(page["value"].Where(g => (string)g["@odata.type"] == "#microsoft.graph.group").Select(g => (string)g["displayName"]));
                    // Graph returns @odata.nextLink while more pages remain; when it is absent the
                    // cast gives null and the loop ends.
                    url = (string)page["@odata.nextLink"];
                }
            }

            return names;
        }
    }
}
