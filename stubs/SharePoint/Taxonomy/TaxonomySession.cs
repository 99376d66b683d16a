// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client.Taxonomy
{
    /// <summary>The tenant's one term store ("termStore" in the tenant file).</summary>
    public class TaxonomySession : ClientObject
    {
        internal TaxonomySession(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public static TaxonomySession GetTaxonomySession(ClientRuntimeContext context) => new TaxonomySession(context, context.Tenant, null);
        public TermStore GetDefaultSiteCollectionTermStore() => Child<TermStore>(() => D<TenantData>().TermStore, "The default term store of the site collection does not exist.");
    }
}
