// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.IO;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A document with its version, check-out and approval state; errors surface at ExecuteQuery as in CSOM.</summary>
    public class File : ClientObject
    {
        internal File(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private FileData F => D<FileData>();
        public bool Exists => Raw != null;
        public string Name => F.Name;
        public string ServerRelativeUrl => F.Item.FileRef;
        public int MajorVersion => F.Major;
        public int MinorVersion => F.Minor;
        public string UIVersionLabel => F.Label;
        public CheckOutType CheckOutType => F.CheckedOutBy == null ? CheckOutType.None : CheckOutType.Online;
        public User CheckedOutByUser => Child<User>(() => F.CheckedOutBy == null ? null : Context.Tenant.FindUser(F.CheckedOutBy), null);
        public DateTime TimeLastModified => F.Modified ?? DateTime.MinValue;
        public FileVersionCollection Versions => Child<FileVersionCollection>(() => Raw, null);
        public ListItem ListItemAllFields => Child<ListItem>(() => F.Item, null);
        public ClientResult<Stream> OpenBinaryStream() => new ClientResult<Stream>(new MemoryStream(F.Bytes, false));

        /// <summary>
        /// CheckOut, CheckIn, Publish and Approve change the in-memory file as soon as they are
        /// called, while in CSOM they are only queued and reach the server at ExecuteQuery.
        /// </summary>
        public void CheckOut()
        {
            if (Context.Stopped) return;
            var f = F;
            var me = Context.CurrentPrincipal;
            lock (SharePointStandIn.Sync)
            {
                if (f.CheckedOutBy == null) f.CheckedOutBy = me.LoginName;
                else if (!me.Matches(f.CheckedOutBy)) Fail("The file \"" + f.Item.FileRef + "\" is checked out for editing by " + f.CheckedOutBy + ".");
            }
        }

        public void CheckIn(string comment, CheckinType checkInType)
        {
            if (Context.Stopped) return;
            var f = F;
            var me = Context.CurrentPrincipal;
            lock (SharePointStandIn.Sync)
            {
                if (f.CheckedOutBy == null)
                {
                    Fail("The file \"" + f.Item.FileRef + "\" is not checked out.");
                    return;
                }
                if (!me.Matches(f.CheckedOutBy))
                {
                    Fail("The file \"" + f.Item.FileRef + "\" is checked out for editing by " + f.CheckedOutBy + ".");
                    return;
                }
                f.CheckedOutBy = null;
                if (checkInType != CheckinType.OverwriteCheckIn) f.NewVersion(checkInType == CheckinType.MajorCheckIn, comment);
            }
        }

        public void Publish(string comment)
        {
            if (Context.Stopped) return;
            var f = F;
            lock (SharePointStandIn.Sync)
            {
                if (f.CheckedOutBy != null) Fail("The file \"" + f.Item.FileRef + "\" is checked out for editing by " + f.CheckedOutBy + ".");
                else if (!f.Item.List.EnableMinorVersions) Fail("Minor versions are not enabled for this list; the file cannot be published.");
                else if (f.Minor == 0) Fail("The file \"" + f.Item.FileRef + "\" is already published.");
                else f.NewVersion(true, comment);
            }
        }

        public void Approve(string comment)
        {
            if (Context.Stopped) return;
            var f = F;
            lock (SharePointStandIn.Sync)
            {
                if (!f.Item.List.EnableModeration) Fail("Content approval is not enabled for the list \"" + f.Item.List.Title + "\".");
                else if (f.CheckedOutBy != null) Fail("The file \"" + f.Item.FileRef + "\" is checked out and cannot be approved.");
                else f.ModerationStatus = 0;
            }
        }
    }
}
