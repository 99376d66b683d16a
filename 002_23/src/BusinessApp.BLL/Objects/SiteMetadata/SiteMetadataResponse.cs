/*
 * Returns a site's metadata values with the field schema, its name, site type id and status, and
 * whether the current user may edit the metadata.
 */
using System.Collections.Generic;
using BusinessApp.Model;

namespace BusinessApp.BLL.Objects.SiteMetadata
{
    public class SiteMetadataResponse
    {
        public IEnumerable<MetadataDto> SiteMetadata { get; set; }
        public string SiteName { get; set; }
        public int SiteTypeID { get; set; }
        public SiteStatus Status { get; set; }
        public IEnumerable<MetadataDefinitionDto> SiteMetadataSchema { get; set; }
        public bool CurrentUserCanEditMetadata { get; set; }
    }
}
