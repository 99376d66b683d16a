// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;

namespace Microsoft.SharePoint.Client
{
    /// <summary>The web's time zone: the tenant file's "timeZone" (a system time zone id such as "Europe/Copenhagen"), else UTC.</summary>
    public class TimeZone : ClientObject
    {
        internal TimeZone(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }

        private TimeZoneInfo Info
        {
            get
            {
                var id = D<WebData>().TimeZone;
                try
                {
                    return string.IsNullOrEmpty(id) ? TimeZoneInfo.Utc : TimeZoneInfo.FindSystemTimeZoneById(id);
                }
                catch (TimeZoneNotFoundException)
                {
                    return TimeZoneInfo.Utc;
                }
            }
        }

        public ClientResult<DateTime> UTCToLocalTime(DateTime date) => new ClientResult<DateTime>(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(date, DateTimeKind.Utc), Info));
    }
}
