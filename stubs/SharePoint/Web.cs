// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class Web : ClientObject
    {
        internal Web(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private WebData W => D<WebData>();
        public Guid Id => W.Id;
        public string Title { get => W.Title; set => W.Title = value; }
        public string Url => W.Url;
        public string ServerRelativeUrl => W.ServerRelativeUrl;
        public uint Language => W.Language;
        public ListCollection Lists => Child<ListCollection>(() => W, null);
        public UserCollection SiteUsers => Child<UserCollection>(() => (Func<IEnumerable<object>>)(() => W.Site.Tenant.Users), null);
        public GroupCollection SiteGroups => Child<GroupCollection>(() => (Func<IEnumerable<object>>)(() => W.Site.Groups), null);
        public User CurrentUser => Child<User>(() => Context.CurrentPrincipal, null);
        public List SiteUserInfoList => Child<List>(() => W.Site.UserInfoList(), null);
        public WebInformation ParentWeb => Child<WebInformation>(() => W.Parent, null);
        public RegionalSettings RegionalSettings => Child<RegionalSettings>(() => W, null);
        public User GetUserById(int userId) => Child<User>(() => W.Site.Tenant.PrincipalById(W.Site, userId), "User cannot be found.");
        public File GetFileByServerRelativeUrl(string serverRelativeUrl) => Child<File>(() => W.Site.Webs.SelectMany(w => w.Lists).SelectMany(l => l.Items)
            .FirstOrDefault(i => i.File != null && Util.Same(i.FileRef, serverRelativeUrl))?.File, "File Not Found.");
        public User EnsureUser(string logonName) => Child<User>(() => W.Site.Tenant.FindUser(logonName), "The specified user " + logonName + " could not be found.");
        /// <summary>
        /// Empty in this stub because the Title setter writes straight to the site data; in CSOM a
        /// new Title is saved only by Update followed by ExecuteQuery.
        /// </summary>
        public void Update() { }
    }
}
