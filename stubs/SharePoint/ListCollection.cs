// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class ListCollection : ClientObjectCollection<List>
    {
        internal ListCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private WebData W => D<WebData>();
        internal override IEnumerable<object> RawItems() => W.Lists;
        public List GetById(Guid id) => Child<List>(() => W.Lists.FirstOrDefault(l => l.Id == id), "List does not exist. The page you selected contains a list that does not exist.");
        public List GetByTitle(string title) => Child<List>(() => W.Lists.FirstOrDefault(l => Util.Same(l.Title, title)), "List '" + title + "' does not exist at site with URL '" + W.Url + "'.");

        /// <summary>
        /// Adds the list to the tenant at once, while CSOM adds it only at ExecuteQuery.
        /// </summary>
        public List Add(ListCreationInformation parameters)
        {
            const string exists = "A list, survey, discussion board, or document library with the specified title already exists in this Web site.  Please choose another title.";
            return Child<List>(() =>
            {
                if (string.IsNullOrEmpty(parameters.Title) || W.Lists.Any(l => Util.Same(l.Title, parameters.Title))) return null;
                var list = new ListData { Title = parameters.Title, Description = parameters.Description ?? "", Template = parameters.TemplateType, Url = parameters.Url };
                list.Prepare(W, true);
                list.Id = Guid.NewGuid();
                W.Lists.Add(list);
                return list;
            }, exists);
        }
    }
}
