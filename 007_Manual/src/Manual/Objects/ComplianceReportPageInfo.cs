/*
 * A page's row in a compliance report: where it lives in its site, web and list, its version and
 * last change, how many users must read it, and those who have not.
 */
using System;
using System.Collections.Generic;

namespace Manual.Objects
{
    public class ComplianceReportPageInfo
    {
        public string SiteUrl { get; set; }
        public string WebId { get; set; }
        public string ListId { get; set; }
        public string ListItemId { get; set; }
        public string PageName { get; set; }
        public string PageUrl { get; set; }
        public string PageVersion { get; set; }
        public string WebTitle { get; set; }
        public DateTime PageLastModified { get; set; }
        public int NeedReadUsersCount { get; set; }
        public List<NotReadUser> NotReadUsers { get; set; } = new List<NotReadUser>();

        /// <summary>
        /// A required reader who has not read the page, with a list of reason texts and the version
        /// they read.
        /// </summary>
        public class NotReadUser
        {
            public string DisplayName { get; set; }
            public string AccountName { get; set; }
            public List<string> Reasons { get; set; } = new List<string>();
            public string VersionRead { get; set; }
        }
    }
}
