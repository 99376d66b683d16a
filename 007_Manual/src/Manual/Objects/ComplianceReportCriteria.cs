/*
 * The page URLs chosen for a compliance report, and a page type filter.
 */
using System.Collections.Generic;

namespace Manual.Objects
{
    public class ComplianceReportCriteria
    {
        public List<string> SelectedUrls { get; set; } = new List<string>();
        public string PageTypes { get; set; }
    }
}
