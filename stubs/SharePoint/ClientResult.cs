// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    public class ClientResult<T>
    {
        internal ClientResult(T value)
        {
            Value = value;
        }

        public T Value { get; private set; }
    }
}
