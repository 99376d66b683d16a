// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Linq;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class TermStore : ClientObject
    {
        internal TermStore(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public Guid Id => D<TermStoreData>().Id;
        public string Name => D<TermStoreData>().Name;

        /// <summary>A missing term set gives an object whose ServerObjectIsNull is true, as in CSOM.</summary>
        public TermSet GetTermSet(Guid termSetId) => Child<TermSet>(() => D<TermStoreData>().TermSets.FirstOrDefault(s => s.Id == termSetId), null);
    }
}
