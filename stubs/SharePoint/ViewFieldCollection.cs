// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ViewFieldCollection : ClientObject, IEnumerable<string>
    {
        internal ViewFieldCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private List<string> F => D<ListData>().ViewFields;
        /// <summary>
        /// Changes the list at once; CSOM applies Add and Remove only after View.Update and
        /// ExecuteQuery.
        /// </summary>
        public void Add(string strField)
        {
            lock (SharePointStandIn.Sync)
            {
                if (!F.Contains(strField)) F.Add(strField);
            }
        }

        public void Remove(string strField)
        {
            lock (SharePointStandIn.Sync) F.Remove(strField);
        }

        public IEnumerator<string> GetEnumerator()
        {
            lock (SharePointStandIn.Sync) return F.ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
