// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    /// <summary>The error a batch met on the server side, raised by ExecuteQuery.</summary>
    public class ServerException : System.Exception
    {
        public ServerException(string message) : base(message) { }
        public string ServerErrorTypeName => "Microsoft.SharePoint.SPException";
    }
}
