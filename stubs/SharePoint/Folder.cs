// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    /// <summary>A folder of a list ("" is the root folder); folders are the list's "folders" paths in the tenant file.</summary>
    public class Folder : ClientObject
    {
        internal Folder(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private FolderData F => D<FolderData>();
        public string Name => F.Path.Length == 0 ? F.List.Url.Substring(F.List.Url.LastIndexOf('/') + 1) : F.Path.Substring(F.Path.LastIndexOf('/') + 1);
        public string ServerRelativeUrl => F.List.ServerRelativeUrl + (F.Path.Length > 0 ? "/" + F.Path : "");
        public FolderCollection Folders => Child<FolderCollection>(() => Raw, null);
        public FileCollection Files => Child<FileCollection>(() => Raw, null);
    }
}
