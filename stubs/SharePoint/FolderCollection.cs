// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class FolderCollection : ClientObjectCollection<Folder>
    {
        internal FolderCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }

        internal override IEnumerable<object> RawItems()
        {
            var f = D<FolderData>();
            var prefix = f.Path.Length == 0 ? "" : f.Path + "/";
            return f.List.Folders
                .Where(p => p.StartsWith(prefix, System.StringComparison.OrdinalIgnoreCase) && p.Length > prefix.Length && p.IndexOf('/', prefix.Length) < 0)
                .Select(p => new FolderData { List = f.List, Path = p });
        }
    }
}
