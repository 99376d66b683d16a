// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;

namespace Microsoft.SharePoint.Client.Search.Query
{
    /// <summary>A KQL query; SourceId b09a7990-05ea-4af9-81ef-edfab16c4e31 searches people, any other source list items.</summary>
    public class KeywordQuery
    {
        public KeywordQuery(ClientRuntimeContext context)
        {
            Context = context;
            RowLimit = 10;
            TrimDuplicates = true;
            SelectProperties = new StringCollection();
            SortList = new SortCollection();
        }

        public ClientRuntimeContext Context { get; private set; }
        public string QueryText { get; set; }
        public int StartRow { get; set; }

        /// <summary>At most 500 rows come back per query, as in SharePoint Online.</summary>
        public int RowLimit { get; set; }
        public Guid SourceId { get; set; }
        public bool TrimDuplicates { get; set; }
        public bool EnableQueryRules { get; set; }
        public string Refiners { get; set; }
        public StringCollection SelectProperties { get; private set; }
        public SortCollection SortList { get; private set; }
    }
}
