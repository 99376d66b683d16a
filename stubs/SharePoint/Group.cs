// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Group : Principal
    {
        internal Group(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }

        public UserCollection Users
        {
            get
            {
                var g = D<GroupData>();
                var tenant = Context.Tenant;
                var users = Child<UserCollection>(() => (Func<IEnumerable<object>>)(() => g.Members.Select(tenant.FindUser).Where(u => u != null)), null);
                users.Group = g;
                return users;
            }
        }
    }
}
