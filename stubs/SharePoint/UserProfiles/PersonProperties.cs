// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.UserProfiles
{
    public class PersonProperties : ClientObject
    {
        internal PersonProperties(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private PrincipalData U => D<PrincipalData>();

        private string P(string key)
        {
            string v;
            return U.Profile.TryGetValue(key, out v) ? v : null;
        }

        public string AccountName => P("AccountName") ?? U.LoginName;
        public string DisplayName => P("PreferredName") ?? U.Title;
        public string Email => P("WorkEmail") ?? U.Email;
        public string Title => P("SPS-JobTitle") ?? P("Title");
        public string PictureUrl => P("PictureURL");
        public string UserUrl => Context.Tenant.MySiteHostUrl + "/Person.aspx?accountname=" + Uri.EscapeDataString(AccountName ?? "");

        /// <summary>The profile properties with AccountName, PreferredName and WorkEmail always present.</summary>
        public Dictionary<string, string> UserProfileProperties
        {
            get
            {
                var d = new Dictionary<string, string>(U.Profile, StringComparer.OrdinalIgnoreCase);
                d["AccountName"] = AccountName;
                d["PreferredName"] = DisplayName;
                d["WorkEmail"] = Email;
                return d;
            }
        }
    }
}
