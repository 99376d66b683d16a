// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    /// <summary>An item's content type: the item's "ContentType"/"ContentTypeId" values, else Item/Document.</summary>
    public class ContentType : ClientObject
    {
        internal ContentType(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public string Name => D<ItemData>().Get("ContentType") as string;
        public string StringId => D<ItemData>().Get("ContentTypeId") as string;
    }
}
