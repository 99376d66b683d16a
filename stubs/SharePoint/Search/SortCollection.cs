// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public enum SortDirection { Ascending = 0, Descending = 1, FQLFormula = 2 }

    public class Sort
    {
        public string Property { get; set; }
        public SortDirection Direction { get; set; }
    }

    public class SortCollection : IEnumerable<Sort>
    {
        private readonly List<Sort> items = new List<Sort>();
        public void Add(string strProperty, SortDirection direction)
        {
            items.Add(new Sort { Property = strProperty, Direction = direction });
        }

        public IEnumerator<Sort> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
