// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class Label : ClientObject
    {
        internal Label(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public int Language => D<LabelData>().Language;
        public string Value => D<LabelData>().Value;
        public bool IsDefaultForLanguage => D<LabelData>().IsDefaultForLanguage;
    }
}
