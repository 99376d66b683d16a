// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client
{
    /// <summary>The earlier versions of a file (the current one is not in the list), oldest first.</summary>
    public class FileVersionCollection : ClientObjectCollection<FileVersion>
    {
        internal FileVersionCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        internal override IEnumerable<object> RawItems() => D<FileData>().Versions;
    }
}
