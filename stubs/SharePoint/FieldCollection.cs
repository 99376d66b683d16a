// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.SharePoint.Client.Taxonomy;

namespace Microsoft.SharePoint.Client
{
    public class FieldCollection : ClientObjectCollection<Field>
    {
        internal FieldCollection(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        private ListData L => D<ListData>();
        internal override IEnumerable<object> RawItems() => L.Fields;
        internal override Field Wrap(object raw) => Typed(Context, (FieldData)raw);

        internal static Field Typed(ClientRuntimeContext context, FieldData f)
        {
            switch (f.Type)
            {
                case "Choice": return Create<FieldChoice>(context, f, null);
                case "MultiChoice": return Create<FieldMultiChoice>(context, f, null);
                case "User": case "UserMulti": return Create<FieldUser>(context, f, null);
                case "Lookup": case "LookupMulti": return Create<FieldLookup>(context, f, null);
                case "DateTime": return Create<FieldDateTime>(context, f, null);
                case "Number": return Create<FieldNumber>(context, f, null);
                case "Note": return Create<FieldMultiLineText>(context, f, null);
                case "URL": return Create<FieldUrl>(context, f, null);
                case "TaxonomyFieldType": case "TaxonomyFieldTypeMulti": return Create<TaxonomyField>(context, f, null);
                default: return Create<Field>(context, f, null);
            }
        }

        public Field GetByInternalNameOrTitle(string strName)
        {
            var f = Child<Field>(() => L.Field(strName) ?? L.Fields.FirstOrDefault(x => Util.Same(x.Title, strName)),
                "Column '" + strName + "' does not exist. It may have been deleted by another user.");
            return f.Raw == null ? f : Typed(Context, (FieldData)f.Raw);
        }

        public Field GetById(Guid id)
        {
            var f = Child<Field>(() => L.Fields.FirstOrDefault(x => x.Id == id), "Invalid field name. {" + id + "}");
            return f.Raw == null ? f : Typed(Context, (FieldData)f.Raw);
        }

        /// <summary>Adds a field from CAML (Name/StaticName/DisplayName/Type/ID/Required); a taken internal name gets a digit appended.</summary>
        public Field AddFieldAsXml(string schemaXml, bool addToDefaultView, AddFieldOptions options)
        {
            var x = XElement.Parse(schemaXml);
            Func<string, string> attr = n => (string)x.Attribute(n);
            var list = L;
            FieldData f;
            lock (SharePointStandIn.Sync)
            {
                // Name, when given, becomes the internal name whatever the options, whereas
                // SharePoint takes it from DisplayName unless
                // AddFieldOptions.AddFieldInternalNameHint is set. Only spaces are encoded here,
                // whereas SharePoint also encodes other special characters as _xHHHH_ and cuts
                // internal names at 32 characters.
                var name = (attr("Name") ?? attr("StaticName") ?? attr("DisplayName") ?? "Field").Replace(" ", "_x0020_");
                var unique = name;
                for (var n = 0; list.Field(unique) != null; n++) unique = name + n;
                Guid id;
                f = new FieldData
                {
                    Name = unique,
                    Title = attr("DisplayName") ?? name,
                    Type = attr("Type") ?? "Text",
                    Required = Util.Same(attr("Required"), "TRUE"),
                    Id = Guid.TryParse(attr("ID"), out id) ? id : Guid.NewGuid()
                };
                f.Prepare(list);
                list.Fields.Add(f);
                if (addToDefaultView || (options & AddFieldOptions.AddFieldToDefaultView) != 0) list.ViewFields.Add(unique);
            }
            return Typed(Context, f);
        }
    }
}
