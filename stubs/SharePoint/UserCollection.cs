// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class UserCollection : ClientObjectCollection<User>
    {
        internal UserCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        internal GroupData Group;

        /// <summary>Adds the user to the group whose Users this is (a no-op when it is a member).</summary>
        public User AddUser(User user) => Child<User>(() =>
        {
            var p = user.Raw as PrincipalData;
            if (Group == null || p == null) return null;
            if (!Group.Members.Any(p.Matches)) Group.Members.Add(p.LoginName);
            return p;
        }, "The user cannot be added to the group.");

        public void RemoveByLoginName(string loginName) => Child<User>(() =>
        {
            var p = Context.Tenant.FindUser(loginName);
            bool removed = Group != null && Group.Members.RemoveAll(m => Util.Same(m, loginName) || (p != null && p.Matches(m))) > 0;
            return removed ? (p ?? new PrincipalData { LoginName = loginName, Title = loginName }) : null;
        }, "The user " + loginName + " is not a member of the group.");

        public User GetById(int userId) => Child<User>(() => RawItems().Cast<PrincipalData>().FirstOrDefault(u => u.Id == userId), "User cannot be found.");
    }
}
