// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A list item; values set through the indexer are kept until Update() writes them to the tenant.</summary>
    public class ListItem : ClientObject
    {
        private readonly Dictionary<string, object> pending = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        internal ListItem(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private ItemData I => D<ItemData>();
        public int Id => I.Id;

        public object this[string fieldName]
        {
            get
            {
                object v;
                if (pending.TryGetValue(fieldName, out v)) return v;
                lock (SharePointStandIn.Sync) return I.Get(fieldName);
            }
            set
            {
                D<ItemData>();
                pending[fieldName] = value;
            }
        }

        public Dictionary<string, object> FieldValues
        {
            get { lock (SharePointStandIn.Sync) return I.AllValues(); }
        }

        public string DisplayName
        {
            get
            {
                var title = I.Get("Title") as string;
                return !string.IsNullOrEmpty(title) || I.File == null ? title : Path.GetFileNameWithoutExtension(I.File.Name);
            }
        }

        public File File => Child<File>(() => I.File, null);
        public ContentType ContentType => Child<ContentType>(() => I, null);
        public List ParentList => Child<List>(() => I.List, null);

        /// <summary>
        /// In CSOM, Update only queues a request that the server runs at ExecuteQuery; this stub
        /// writes the pending values, Modified and Editor to the in-memory tenant as soon as Update
        /// is called, under the tenant lock.
        /// </summary>
        public void Update()
        {
            var item = I;
            var me = Context.CurrentPrincipal;
            lock (SharePointStandIn.Sync)
            {
                var file = item.File;
                if (file != null && file.CheckedOutBy != null && !me.Matches(file.CheckedOutBy)) Fail("The file \"" + item.FileRef + "\" is checked out for editing by " + file.CheckedOutBy + ".");
                if (Context.Stopped)
                {
                    pending.Clear();
                    return;
                }
                if (file != null && file.CheckedOutBy == null && item.List.ForceCheckout)
                {
                    Fail("The file \"" + item.FileRef + "\" is not checked out.  You must first check out this document before making changes.");
                    pending.Clear();
                    return;
                }
                foreach (var kv in pending)
                {
                    var f = item.List.Field(kv.Key);
                    if (f == null || ListData.ReadOnly.Contains(f.Name, StringComparer.OrdinalIgnoreCase))
                    {
                        Fail(f == null ? "Column '" + kv.Key + "' does not exist. It may have been deleted by another user." : "Field '" + kv.Key + "' is read-only.");
                        continue;
                    }
                    try
                    {
                        item.Values[f.Name] = Util.ToFieldValue(f, kv.Value, item.List.Web.Site);
                    }
                    catch (Exception e)
                    {
                        Context.AddError(e is ServerException ? e : new ServerException("Invalid value for field '" + f.Name + "': " + e.Message));
                    }
                }
                pending.Clear();
                item.Values["Modified"] = DateTime.UtcNow;
                item.Values["Editor"] = me.ToValue();
                if (file != null && file.CheckedOutBy == null) file.NewVersion(false, null);
            }
        }
    }
}
