// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using Microsoft.SharePoint.Client.Utilities;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A user, an Azure AD/security group ("users" in the tenant file) or a SharePoint group ("groups" of a site).</summary>
    public class Principal : ClientObject
    {
        internal Principal(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        internal PrincipalData P => Raw is GroupData ? ((GroupData)Raw).AsPrincipal() : D<PrincipalData>();
        public int Id => P.Id;
        public string Title => P.Title;
        public string LoginName => P.LoginName;
        public PrincipalType PrincipalType => P.Kind;
    }
}
