// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A list column; changes apply to the tenant at once (Update is accepted for CSOM's shape).</summary>
    public class Field : ClientObject
    {
        internal Field(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        internal FieldData F => D<FieldData>();
        public Guid Id => F.Id;
        public string InternalName => F.Name;
        public string StaticName => F.Name;
        public string Title { get => F.Title; set => F.Title = value; }
        public string TypeAsString { get => F.Type; set => F.Type = value; }
        public bool Required { get => F.Required; set => F.Required = value; }
        public bool Hidden { get => F.Hidden; set => F.Hidden = value; }
        public string Description { get => F.Description; set => F.Description = value; }

        internal T Get<T>(string key, T fallback)
        {
            object v;
            return F.Props.TryGetValue(key, out v) && v is T ? (T)v : fallback;
        }

        internal void Set(string key, object value)
        {
            F.Props[key] = value;
        }

        public void Update() { }
    }
}
