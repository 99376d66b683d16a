// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Taxonomy
{
    public class Term : ClientObject
    {
        internal Term(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public Guid Id => D<TermData>().Id;
        public string Name => D<TermData>().Name;
        public LabelCollection Labels => Child<LabelCollection>(() => (Func<IEnumerable<object>>)(() => D<TermData>().Labels), null);
    }
}
