using System.Collections;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Noticeboard.BLL.V3.Models
{
    // A page of a longer collection: the items at hand and the count of all of them.
    [JsonObject]
    public class PartialCollection<T> : IEnumerable<T>
    {
        public PartialCollection()
        {
        }

        public PartialCollection(int totalCount)
        {
            TotalCount = totalCount;
        }

        public int TotalCount { get; set; }
        public List<T> Items { get; set; } = new List<T>();

        public void Add(T item)
        {
            Items.Add(item);
        }

        public IEnumerator<T> GetEnumerator()
        {
            return Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
