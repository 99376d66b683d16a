using System.Collections.Generic;

namespace Noticeboard.BLL.Objects
{
    // A page of items and the count of all that match.
    public class PageableResult<T>
    {
        public List<T> Items { get; set; } = new List<T>();
        public int TotalCount { get; set; }
        public int Skip { get; set; }
        public int Take { get; set; }
    }
}
