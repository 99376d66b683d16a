// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint.Client;

namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class Tenant : ClientObject
    {
        public Tenant(ClientRuntimeContext context) : base(context, context.SiteData == null ? null : context.Tenant, context.SiteData == null ? "The site does not exist." : null) { }

        /// <summary>Adds a site collection (root web with "Documents" and "Site Pages", owner in the Owners group).</summary>
        public SpoOperation CreateSite(SiteCreationProperties siteCreationProperties)
        {
            var p = siteCreationProperties;
            // The new site gets only this fixed layout of three groups and a root web with two
            // lists, and no template is read, while SharePoint Online provisions a site from its
            // template.
            return Child<SpoOperation>(() =>
            {
                var t = D<TenantData>();
                var url = (p.Url ?? "").TrimEnd('/');
                if (url.Length == 0 || t.Sites.Any(s => Util.Same(s.Url, url))) return null;
                var title = p.Title ?? url.Substring(url.LastIndexOf('/') + 1);
                var site = new SiteData { Url = url };
                site.Groups.Add(new GroupData { Title = title + " Owners", Members = new List<string> { p.Owner }.Where(o => o != null).ToList() });
                site.Groups.Add(new GroupData { Title = title + " Members" });
                site.Groups.Add(new GroupData { Title = title + " Visitors" });
                var web = new WebData { Url = url, Title = title, Language = p.Lcid == 0 ? 1033 : p.Lcid };
                web.Lists.Add(new ListData { Title = "Documents", Url = "Shared Documents", Template = 101 });
                web.Lists.Add(new ListData { Title = "Site Pages", Url = "SitePages", Template = 119, EnableMinorVersions = true });
                site.Webs.Add(web);
                site.Prepare(t);
                t.Sites.Add(site);
                return t;
            }, "A site already exists at url " + p.Url + ".");
        }
    }
}
