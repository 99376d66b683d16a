// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class ResultTableCollection : IEnumerable<ResultTable>
    {
        private readonly List<ResultTable> tables;

        internal ResultTableCollection(params ResultTable[] tables)
        {
            this.tables = new List<ResultTable>(tables);
        }

        public int Count => tables.Count;
        public ResultTable this[int index] => tables[index];
        public IEnumerator<ResultTable> GetEnumerator() => tables.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
