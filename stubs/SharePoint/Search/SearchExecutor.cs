// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client.Search.Query
{
    public class SearchExecutor
    {
        private readonly ClientRuntimeContext context;

        public SearchExecutor(ClientRuntimeContext context)
        {
            this.context = context;
        }

        /// <summary>Evaluates the query over the tenant as it is now; an empty query text fails at ExecuteQuery.</summary>
        public ClientResult<ResultTableCollection> ExecuteQuery(KeywordQuery query) => new ClientResult<ResultTableCollection>(new ResultTableCollection(SearchIndex.Run(context, query)));
    }
}
