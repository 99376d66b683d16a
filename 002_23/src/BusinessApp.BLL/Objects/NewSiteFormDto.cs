/*
 * Lists the site types for a new site form, with a repository availability flag.
 */
using System.Collections.Generic;

namespace BusinessApp.BLL.Objects
{
    public class NewSiteFormDto
    {
        public bool HasAvailableRepositories { get; set; }
        public IEnumerable<NewSiteFormSiteTypeDto> SiteTypes { get; set; }
    }
}
