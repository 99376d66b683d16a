// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Globalization;
using System.Linq;

namespace Microsoft.SharePoint.Client
{
    public class List : ClientObject
    {
        internal List(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private ListData L => D<ListData>();
        public Guid Id => L.Id;
        public string Title { get => L.Title; set => L.Title = value; }
        public bool Hidden { get => L.Hidden; set => L.Hidden = value; }
        public BaseType BaseType => L.IsLibrary ? BaseType.DocumentLibrary : BaseType.GenericList;
        public bool EnableModeration { get => L.EnableModeration; set => L.EnableModeration = value; }
        public bool EnableVersioning { get => L.EnableVersioning; set => L.EnableVersioning = value; }
        public bool EnableMinorVersions { get => L.EnableMinorVersions; set => L.EnableMinorVersions = value; }
        public bool ForceCheckout { get => L.ForceCheckout; set => L.ForceCheckout = value; }
        public View DefaultView => Child<View>(() => L, null);
        public FieldCollection Fields => Child<FieldCollection>(() => L, null);
        public Folder RootFolder => Child<Folder>(() => new FolderData { List = L, Path = "" }, null);
        public ListItem GetItemById(int id) => Child<ListItem>(() => L.Items.FirstOrDefault(i => i.Id == id), "Item does not exist. It may have been deleted by another user.");

        public ListItem GetItemById(string id)
        {
            int n;
            return GetItemById(int.TryParse(id, NumberStyles.Integer, CultureInfo.InvariantCulture, out n) ? n : -1);
        }

        /// <summary>
        /// Setters above write the list data at once, so Update does nothing, while in CSOM setters
        /// change only the client copy until Update is sent at ExecuteQuery.
        /// </summary>
        public void Update() { }
    }
}
