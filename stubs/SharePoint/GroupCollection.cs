// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class GroupCollection : ClientObjectCollection<Group>
    {
        internal GroupCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public Group GetByName(string name) => Child<Group>(() => RawItems().Cast<GroupData>().FirstOrDefault(g => Util.Same(g.Title, name)), "Group cannot be found.");
    }
}
