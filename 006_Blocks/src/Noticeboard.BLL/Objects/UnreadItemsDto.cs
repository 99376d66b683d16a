using System.Collections.Generic;

namespace Noticeboard.BLL.Objects
{
    // The current items of a view that the user has not read.
    public class UnreadItemsDto
    {
        public int Count { get; set; }
        public List<int> ItemIds { get; set; } = new List<int>();
    }
}
