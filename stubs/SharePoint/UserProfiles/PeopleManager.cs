// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client.UserProfiles
{
    /// <summary>User profiles: the "profile" of each tenant user; an unknown account gives ServerObjectIsNull = true.</summary>
    public class PeopleManager : ClientObject
    {
        public PeopleManager(ClientRuntimeContext context) : base(context, context.Tenant, null) { }
        private TenantData T => D<TenantData>();
        public PersonProperties GetPropertiesFor(string accountName) => Child<PersonProperties>(() => T.FindUser(accountName), null);
        public PersonProperties GetMyProperties() => Child<PersonProperties>(() => Context.CurrentPrincipal, null);

        public ClientResult<string> GetUserProfilePropertyFor(string accountName, string propertyName)
        {
            var user = T.FindUser(accountName);
            string value = null;
            if (user == null) Fail("User Profile Error 1000: User Not Found: Could not load profile data from the database.");
            else user.Profile.TryGetValue(propertyName, out value);
            return new ClientResult<string>(value);
        }

        /// <summary>
        /// This stub stores the value in the tenant profile when called, while in CSOM the change
        /// is only sent to the server at ExecuteQuery.
        /// </summary>
        public void SetSingleValueProfileProperty(string accountName, string propertyName, string propertyValue)
        {
            var user = T.FindUser(accountName);
            if (user == null) Fail("User Profile Error 1000: User Not Found: Could not load profile data from the database.");
            else lock (SharePointStandIn.Sync) user.Profile[propertyName] = propertyValue;
        }
    }
}
