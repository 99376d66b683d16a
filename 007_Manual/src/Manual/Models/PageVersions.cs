/*
 * A page's versions, starting empty, with the id of its major version.
 */
using System.Collections.Generic;

namespace Manual.Models
{
    public class PageVersions
    {
        public List<PageVersion> Versions { get; set; } = new List<PageVersion>();
        public int MajorVersionId { get; set; }
    }
}
