// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TaxonomyField : FieldLookup
    {
        internal TaxonomyField(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public Guid SspId { get => Get("SspId", Guid.Empty); set => Set("SspId", value); }
        public Guid TermSetId { get => Get("TermSetId", Guid.Empty); set => Set("TermSetId", value); }
    }
}
