// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    public class RegionalSettings : ClientObject
    {
        internal RegionalSettings(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public TimeZone TimeZone => Child<TimeZone>(() => Raw, null);
    }
}
