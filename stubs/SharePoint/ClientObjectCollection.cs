// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ClientObjectCollection<T> : ClientObject, IEnumerable<T> where T : ClientObject
    {
        internal ClientObjectCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public int Count => Snapshot().Count;
        public T this[int index] => Snapshot()[index];
        internal virtual IEnumerable<object> RawItems() => ((System.Func<IEnumerable<object>>)Raw)();
        internal virtual T Wrap(object raw) => Create<T>(Context, raw, null);

        /// <summary>
        /// Rereads the tenant on each call and needs no Load, whereas CSOM throws
        /// CollectionNotInitializedException before Load and ExecuteQuery.
        /// </summary>
        private List<T> Snapshot()
        {
            D<object>();
            List<object> items;
            lock (SharePointStandIn.Sync) items = RawItems().ToList();
            return items.Select(Wrap).ToList();
        }

        public IEnumerator<T> GetEnumerator() => Snapshot().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
