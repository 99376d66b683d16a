// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.Online.SharePoint.TenantAdministration
{
    public class SiteCreationProperties
    {
        public string Url { get; set; }
        public string Title { get; set; }
        public string Owner { get; set; }
        public string Template { get; set; }
        public uint Lcid { get; set; }
        public int TimeZoneId { get; set; }
        public long StorageMaximumLevel { get; set; }
    }
}
