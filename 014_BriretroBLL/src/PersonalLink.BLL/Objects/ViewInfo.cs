using System.Collections.Generic;

namespace PersonalLink.BLL.Objects
{
    // What one viewer has in a view: own personal links, denied links, corporate links no category holds, all ordered ids.
    public class ViewInfo
    {
        public List<int> PersonalLinkIds { get; set; }
        public int[] DeniedLinkIds { get; set; }
        public List<int> NotAssignedCorpLinkIds { get; set; }
        public List<int> AllUsersLinks { get; set; }
    }
}
