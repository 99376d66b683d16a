// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;

namespace Microsoft.SharePoint.Client
{
    /// <summary>Opens the site collection and web whose URL is the longest prefix of the given URL.</summary>
    public class ClientContext : ClientRuntimeContext
    {
        public ClientContext(string webFullUrl) : base(webFullUrl) { }
        public ClientContext(Uri webFullUrl) : base(webFullUrl.AbsoluteUri) { }
        public Site Site => ClientObject.Create<Site>(this, SiteData, SiteData == null ? "The site does not exist." : null);
        public Web Web => ClientObject.Create<Web>(this, WebData, WebData == null ? "The web does not exist." : null);
    }
}
