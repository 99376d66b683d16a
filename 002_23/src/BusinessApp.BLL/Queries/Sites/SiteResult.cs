/*
 * Takes a site's scalar fields from a SiteQueryItem; the Roles and Metadata lists start empty and
 * are not taken from the item's roles and metadata.
 */
using System;
using System.Collections.Generic;

namespace BusinessApp.BLL.Queries.Sites
{
    // A site; its roles and metadata refer to SitesResult's roles, principals and definitions by id.
    public class SiteResult
    {
        /// <summary>
        /// Ignores site.Metadata and site.Roles, so the item's lists may be null here without harm.
        /// </summary>
        public SiteResult(SiteQueryItem site)
        {
            Id = site.Id;
            Name = site.Name;
            Url = site.Url;
            Status = site.Status;
            SharePointWebId = site.SharePointWebId;
            InstanceId = site.InstanceId;
            SiteTypeId = site.SiteTypeId;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public string Status { get; set; }
        public Guid SharePointWebId { get; set; }
        public int InstanceId { get; set; }
        public int SiteTypeId { get; set; }
        /// <summary>
        /// Initialised so callers can add roles and metadata without a null check.
        /// </summary>
        public List<RoleReferenceResult> Roles { get; set; } = new List<RoleReferenceResult>();
        public List<MetadataResult> Metadata { get; set; } = new List<MetadataResult>();
    }
}
