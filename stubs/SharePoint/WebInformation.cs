// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;

namespace Microsoft.SharePoint.Client
{
    public class WebInformation : ClientObject
    {
        internal WebInformation(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public Guid Id => D<WebData>().Id;
        public string Title => D<WebData>().Title;
    }
}
