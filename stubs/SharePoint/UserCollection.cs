// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class UserCollection : ClientObjectCollection<User>
    {
        internal UserCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public User GetById(int userId) => Child<User>(() => RawItems().Cast<PrincipalData>().FirstOrDefault(u => u.Id == userId), "User cannot be found.");
    }
}
