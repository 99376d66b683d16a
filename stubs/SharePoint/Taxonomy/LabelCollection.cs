// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class LabelCollection : ClientObjectCollection<Label>
    {
        internal LabelCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
    }
}
