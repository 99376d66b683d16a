// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Site : ClientObject
    {
        internal Site(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private SiteData S => D<SiteData>();
        public Guid Id => S.Id;
        public string Url => S.Url;
        public string ServerRelativeUrl => Util.ServerRelative(S.Url);
        public Web RootWeb => Child<Web>(() => S.Webs[0], null);

        /// <summary>Opens a web by its server-relative URL ("/sites/x/sub") or site-relative URL ("sub").</summary>
        public Web OpenWeb(string strUrl)
        {
            return Child<Web>(() =>
            {
                var url = (strUrl ?? "").Trim();
                if (url.Contains("://")) return null;
                var wanted = url.StartsWith("/") ? url : ServerRelativeUrl.TrimEnd('/') + "/" + url;
                return S.Webs.FirstOrDefault(w => Util.Same(w.ServerRelativeUrl.TrimEnd('/'), wanted.TrimEnd('/')));
            }, "Cannot open the web '" + strUrl + "': it does not exist in this site collection.");
        }

        public Web OpenWebById(Guid gWebId) => Child<Web>(() => S.Webs.FirstOrDefault(w => w.Id == gWebId), "The web with id " + gWebId + " does not exist in this site collection.");
    }
}
