/*
 * Asks for a new site of a site type by name, with a process id and metadata values.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects.Requests
{
    public class NewSiteRequest
    {
        public int SiteTypeId { get; set; }
        public string SiteName { get; set; }
        public string ProcessId { get; set; }
        public IEnumerable<MetadataDto> Metadata { get; set; }
    }
}
