// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
namespace Microsoft.SharePoint.Client
{
    public enum CheckOutType { Online = 0, Offline = 1, None = 2 }

    public enum CheckinType { MinorCheckIn = 0, MajorCheckIn = 1, OverwriteCheckIn = 2 }

    public enum BaseType { None = -1, GenericList = 0, DocumentLibrary = 1, Unused = 2, DiscussionBoard = 3, Survey = 4, Issue = 5 }

    /// <summary>
    /// Holds only some of CSOM's template types, with its values; CSOM also has others, such as
    /// DiscussionBoard (108).
    /// </summary>
    public enum ListTemplateType
    {
        GenericList = 100, DocumentLibrary = 101, Survey = 102, Links = 103, Announcements = 104, Contacts = 105,
        Events = 106, Tasks = 107, PictureLibrary = 109, WebPageLibrary = 119
    }

    [System.Flags]
    public enum AddFieldOptions
    {
        DefaultValue = 0, AddToDefaultContentType = 1, AddToNoContentType = 2, AddToAllContentTypes = 4,
        AddFieldInternalNameHint = 8, AddFieldToDefaultView = 16, AddFieldCheckDisplayName = 32
    }

    public enum FieldUserSelectionMode { PeopleOnly = 0, PeopleAndGroups = 1 }

    public enum DateTimeFieldFormatType { DateOnly = 0, DateTime = 1 }

    public enum UrlFieldFormatType { Hyperlink = 0, Image = 1 }
}
