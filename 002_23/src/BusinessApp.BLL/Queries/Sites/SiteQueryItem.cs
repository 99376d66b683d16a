/*
 * A site as read by the site query, with its metadata rows and roles; SiteResult takes the scalar
 * fields from it.
 */
using System;
using System.Collections.Generic;

namespace BusinessApp.BLL.Queries.Sites
{
    public class SiteQueryItem
    {
        /// <summary>
        /// Stores the lists as given, without copying them, so later changes to those lists show
        /// through Metadata and Roles; null lists stay null.
        /// </summary>
        public SiteQueryItem(int id, string name, string url, string status, Guid sharePointWebId, int instanceId, int siteTypeId,
            List<MetadataResultItem> metadata, List<SiteRoleQueryItem> roles)
        {
            Id = id;
            Name = name;
            Url = url;
            Status = status;
            SharePointWebId = sharePointWebId;
            InstanceId = instanceId;
            SiteTypeId = siteTypeId;
            Metadata = metadata;
            Roles = roles;
        }

        public int Id { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        /// <summary>
        /// Status is text here, while BA_Site keeps a SiteStatus enum.
        /// </summary>
        public string Status { get; set; }
        public Guid SharePointWebId { get; set; }
        public int InstanceId { get; set; }
        public int SiteTypeId { get; set; }
        public IEnumerable<MetadataResultItem> Metadata { get; set; }
        public IEnumerable<SiteRoleQueryItem> Roles { get; set; }
    }
}
