// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    /// <summary>The list's default view (its field list only).</summary>
    public class View : ClientObject
    {
        internal View(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public ViewFieldCollection ViewFields => Child<ViewFieldCollection>(() => Raw, null);
        public void Update() { }
    }
}
