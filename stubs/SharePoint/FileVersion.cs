// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;

namespace Microsoft.SharePoint.Client
{
    public class FileVersion : ClientObject
    {
        internal FileVersion(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private FileVersionData V => D<FileVersionData>();
        public int ID => V.Id;
        public string VersionLabel => V.Label;
        public DateTime Created => V.Created;
    }
}
