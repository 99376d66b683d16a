// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class FileCollection : ClientObjectCollection<File>
    {
        internal FileCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }

        internal override IEnumerable<object> RawItems()
        {
            var f = D<FolderData>();
            return f.List.Items.Where(i => i.File != null && Util.Same(i.Folder, f.Path)).Select(i => i.File);
        }

        /// <summary>Uploads a file into this folder: a new item (version 0.1 with minor versions, else 1.0),
        /// or with Overwrite a new version of the existing file; a list that forces check-out leaves it checked out.</summary>
        public File Add(FileCreationInformation parameters)
        {
            var folder = D<FolderData>();
            var list = folder.List;
            var me = Context.CurrentPrincipal;
            var name = (parameters.Url ?? "").Replace('\\', '/').TrimEnd('/');
            name = name.Substring(name.LastIndexOf('/') + 1);
            var bytes = parameters.Content;
            if (bytes == null && parameters.ContentStream != null)
            {
                var ms = new MemoryStream();
                parameters.ContentStream.CopyTo(ms);
                bytes = ms.ToArray();
            }
            string error = null;
            FileData file;
            // The upload is written into the list here, during the Add call, and the content
            // stream has already been read above, while CSOM sends the content and creates the
            // file only when ExecuteQuery runs.
            lock (SharePointStandIn.Sync)
            {
                var existing = list.Items.FirstOrDefault(i => i.File != null && Util.Same(i.Folder, folder.Path) && Util.Same(i.File.Name, name));
                file = existing?.File;
                if (name.Length == 0 || !list.IsLibrary) error = "The file name is not valid or the list is not a document library.";
                else if (existing != null && !parameters.Overwrite) error = "A file with the name " + existing.FileRef + " already exists.";
                else if (existing != null && file.CheckedOutBy != null && !Util.Same(file.CheckedOutBy, me.LoginName)) error = "The file \"" + existing.FileRef + "\" is checked out for editing by " + file.CheckedOutBy + ".";
                else if (existing != null)
                {
                    file.Bytes = bytes ?? new byte[0];
                    existing.Values["Editor"] = me.ToValue();
                    if (file.CheckedOutBy == null && list.ForceCheckout) file.CheckedOutBy = me.LoginName;
                    else if (file.CheckedOutBy == null) file.NewVersion(false, null);
                }
                else
                {
                    var now = DateTime.UtcNow;
                    var item = new ItemData { Folder = folder.Path };
                    item.Values["Created"] = now;
                    item.Values["Author"] = item.Values["Editor"] = me.ToValue();
                    file = item.File = new FileData
                    {
                        Name = name, Bytes = bytes ?? new byte[0], Version = list.EnableMinorVersions || list.ForceCheckout ? "0.1" : "1.0",
                        ModerationStatus = list.EnableMinorVersions ? 3 : list.EnableModeration ? 2 : 0,
                        CheckedOutBy = list.ForceCheckout ? me.LoginName : null, NeverCheckedIn = list.ForceCheckout, Modified = now
                    };
                    list.Add(item);
                }
            }
            if (error != null)
            {
                Fail(error);
                return Create<File>(Context, null, error);
            }
            return Create<File>(Context, file, null);
        }
    }
}
