// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class User : Principal
    {
        internal User(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public string Email => P.Email ?? "";

        /// <summary>The SharePoint groups of the context's site collection that list this user (by login or e-mail).</summary>
        public GroupCollection Groups
        {
            get
            {
                var p = P;
                var site = Context.SiteData;
                return Child<GroupCollection>(() => (Func<IEnumerable<object>>)(() => site.Groups.Where(g => g.Members.Any(p.Matches))), null);
            }
        }
    }
}
