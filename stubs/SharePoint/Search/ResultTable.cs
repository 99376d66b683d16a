// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Search.Query
{
    public class ResultTable
    {
        internal ResultTable(List<IDictionary<string, object>> rows, int totalRows)
        {
            ResultRows = rows;
            RowCount = rows.Count;
            TotalRows = totalRows;
        }

        public IEnumerable<IDictionary<string, object>> ResultRows { get; private set; }
        public int RowCount { get; private set; }
        public int TotalRows { get; private set; }
    }
}
