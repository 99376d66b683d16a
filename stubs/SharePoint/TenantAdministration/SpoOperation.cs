// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using Microsoft.SharePoint.Client;

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    /// <summary>Site creation finishes at once in the stand-in, so the operation is always complete.</summary>
    public class SpoOperation : ClientObject
    {
        internal SpoOperation(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public bool IsComplete => true;
        public int PollingInterval => 0;
    }
}
