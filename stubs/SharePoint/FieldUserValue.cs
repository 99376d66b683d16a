// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    /// <summary>A person or group value; FromUser(login or e-mail) is resolved against the tenant when the item is updated.</summary>
    public class FieldUserValue : FieldLookupValue
    {
        public string Email { get; internal set; }
        internal string Login { get; set; }
        public static FieldUserValue FromUser(string userId) => new FieldUserValue { Login = userId, LookupValue = userId };
    }
}
