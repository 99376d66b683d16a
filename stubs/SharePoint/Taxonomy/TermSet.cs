// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TermSet : ClientObject
    {
        internal TermSet(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public Guid Id => D<TermSetData>().Id;
        public string Name => D<TermSetData>().Name;

        /// <summary>Every term of the set, parents before their children.</summary>
        public TermCollection GetAllTerms() => Child<TermCollection>(() => (Func<IEnumerable<object>>)(() => D<TermSetData>().All().ToList()), null);
    }
}
