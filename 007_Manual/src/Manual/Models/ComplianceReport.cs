using System.Collections.Generic;

namespace Manual.Models
{
    // The non-readers found for one web that has a Compliance folder, and the library holding that folder.
    public class ComplianceReport
    {
        public string DocumentLibraryListTitle { get; set; }
        /// <summary>
        /// No initialiser is set, so this is null until the report builder fills it.
        /// </summary>
        public List<UserManualPage> UserManualPages { get; set; }
    }
}
