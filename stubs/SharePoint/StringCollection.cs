// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client
{
    public class StringCollection : IEnumerable<string>
    {
        private readonly List<string> items = new List<string>();
        public int Count => items.Count;

        public void Add(string item)
        {
            items.Add(item);
        }

        public IEnumerator<string> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
