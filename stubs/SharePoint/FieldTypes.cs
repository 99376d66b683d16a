// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    // The typed field views that CastTo<T> and FieldCollection give; their settings live in the field's Props.
    public class FieldMultiChoice : Field
    {
        internal FieldMultiChoice(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public string[] Choices { get => F.Choices ?? new string[0]; set => F.Choices = value; }
    }

    public class FieldChoice : FieldMultiChoice
    {
        /// <summary>
        /// No members of its own here, unlike CSOM, whose FieldChoice adds EditFormat.
        /// </summary>
        internal FieldChoice(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
    }

    /// <summary>
    /// Only the multi-value switch is here; CSOM's FieldLookup also exposes LookupList, LookupField
    /// and LookupWebId.
    /// </summary>
    public class FieldLookup : Field
    {
        internal FieldLookup(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }

        /// <summary>Switches the type between X and XMulti, as SharePoint does.</summary>
        public bool AllowMultipleValues { get => F.Type.EndsWith("Multi"); set => F.Type = value ? (F.Type.EndsWith("Multi") ? F.Type : F.Type + "Multi") : F.Type.Replace("Multi", ""); }
    }

    public class FieldUser : FieldLookup
    {
        internal FieldUser(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public FieldUserSelectionMode SelectionMode { get => Get("SelectionMode", FieldUserSelectionMode.PeopleOnly); set => Set("SelectionMode", value); }
        public bool Presence { get => Get("Presence", false); set => Set("Presence", value); }
    }

    public class FieldDateTime : Field
    {
        internal FieldDateTime(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public DateTimeFieldFormatType DisplayFormat { get => Get("DisplayFormat", DateTimeFieldFormatType.DateTime); set => Set("DisplayFormat", value); }
    }

    public class FieldNumber : Field
    {
        internal FieldNumber(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public double MinimumValue { get => Get("MinimumValue", double.MinValue); set => Set("MinimumValue", value); }
        public double MaximumValue { get => Get("MaximumValue", double.MaxValue); set => Set("MaximumValue", value); }
    }

    /// <summary>
    /// CSOM's FieldMultiLineText also has NumberOfLines and AppendOnly, which are missing here.
    /// </summary>
    public class FieldMultiLineText : Field
    {
        internal FieldMultiLineText(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public bool RichText { get => Get("RichText", false); set => Set("RichText", value); }
    }

    public class FieldUrl : Field
    {
        internal FieldUrl(ClientRuntimeContext context, object raw, string error) : base(context, raw, error) { }
        public UrlFieldFormatType DisplayFormat { get => Get("DisplayFormat", UrlFieldFormatType.Hyperlink); set => Set("DisplayFormat", value); }
    }
}
