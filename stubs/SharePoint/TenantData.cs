// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Microsoft.SharePoint.Client.Utilities;

#pragma warning disable 0649 // fields filled by Json.NET from the tenant file
namespace Microsoft.SharePoint.Client
{
    // The tenant file's shape (field names = JSON names, matched case-insensitively) and the live in-memory data.
    internal sealed class TenantData
    {
        public string MySiteHostUrl;
        public List<PrincipalData> Users = new List<PrincipalData>();
        public List<SiteData> Sites = new List<SiteData>();
        public TermStoreData TermStore;
        [JsonIgnore] public int NextId;

        internal static readonly PrincipalData App = new PrincipalData
        {
            Id = 1073741823, Title = "SharePoint App", LoginName = "i:0i.t|00000003-0000-0ff1-ce00-000000000000|app@sharepoint"
        };

        public void Prepare()
        {
            var ids = Users.Select(u => u.Id).Concat(Sites.SelectMany(s => s.Groups ?? new List<GroupData>()).Select(g => g.Id));
            // User and group ids come from one tenant-wide counter that starts at 100 or above, so
            // a user has the same Id in every site collection, while in SharePoint each site
            // collection numbers its own users and groups.
            NextId = Math.Max(100, ids.DefaultIfEmpty(0).Max() + 1);
            foreach (var u in Users) u.Prepare(this);
            if (MySiteHostUrl == null && Sites.Count > 0)
            {
                var host = new Uri(Sites[0].Url);
                var dot = host.Host.IndexOf('.');
                MySiteHostUrl = host.Scheme + "://" + (dot > 0 ? host.Host.Insert(dot, "-my") : host.Host);
            }
            foreach (var s in Sites) s.Prepare(this);
            TermStore?.Prepare();
        }

        public PrincipalData FindUser(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            return Users.FirstOrDefault(u => u.Matches(key)) ?? Users.FirstOrDefault(u => Util.Same(u.Title, key));
        }

        public PrincipalData FindPrincipal(SiteData site, object key)
        {
            if (key is long || key is int) return PrincipalById(site, Convert.ToInt32(key));
            var s = Convert.ToString(key, CultureInfo.InvariantCulture);
            var user = Users.FirstOrDefault(u => u.Matches(s));
            var group = site?.Groups.FirstOrDefault(g => Util.Same(g.Title, s));
            return user ?? group?.AsPrincipal() ?? (App.Matches(s) ? App : FindUser(s));
        }

        public PrincipalData PrincipalById(SiteData site, int id) => Users.FirstOrDefault(u => u.Id == id) ?? site?.Groups.FirstOrDefault(g => g.Id == id)?.AsPrincipal() ?? (id == App.Id ? App : null);

        /// <summary>
        /// Ids made here follow from the lower-cased key alone, so the same site URL always yields
        /// the same site Id, while SharePoint gives each object a new GUID when it is created.
        /// </summary>
        public static Guid HashGuid(string key)
        {
            using (var md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(key.ToLowerInvariant())));
            }
        }
    }

    internal sealed class PrincipalData
    {
        public int Id;
        public string LoginName, Title, Email, PrincipalType = "User";
        public Dictionary<string, string> Profile = new Dictionary<string, string>();
        public PrincipalType Kind => (PrincipalType)Enum.Parse(typeof(PrincipalType), PrincipalType ?? "User", true);

        public void Prepare(TenantData t)
        {
            if (Id == 0) Id = t.NextId++;
            Profile = new Dictionary<string, string>(Profile ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            if (Email == null) Profile.TryGetValue("WorkEmail", out Email);
            if (LoginName == null) Profile.TryGetValue("AccountName", out LoginName);
            if (LoginName == null && Email != null) LoginName = "i:0#.f|membership|" + Email.ToLowerInvariant();
            if (Title == null) Profile.TryGetValue("PreferredName", out Title);
            if (Title == null) Title = LoginName;
        }

        public bool Matches(string key) => !string.IsNullOrEmpty(key) && (Util.Same(LoginName, key) || Util.Same(Email, key)
                || (LoginName ?? "").EndsWith("|" + key, StringComparison.OrdinalIgnoreCase));

        public FieldUserValue ToValue() => new FieldUserValue { LookupId = Id, LookupValue = Title, Email = Email, Login = LoginName };
    }

    internal sealed class GroupData
    {
        public int Id;
        public string Title, Description = "";
        public List<string> Members = new List<string>();
        public PrincipalData AsPrincipal() => new PrincipalData { Id = Id, Title = Title, LoginName = Title, PrincipalType = "SharePointGroup" };
    }

    internal sealed class SiteData
    {
        public string Url;
        public Guid Id;
        public List<GroupData> Groups = new List<GroupData>();
        public List<WebData> Webs = new List<WebData>();
        [JsonIgnore] public TenantData Tenant;

        public void Prepare(TenantData t)
        {
            Tenant = t;
            Url = Url.TrimEnd('/');
            if (Id == Guid.Empty) Id = TenantData.HashGuid("site:" + Url);
            Groups = Groups ?? new List<GroupData>();
            Webs = Webs ?? new List<WebData>();
            foreach (var g in Groups.Where(g => g.Id == 0)) g.Id = t.NextId++;
            if (!Webs.Any(w => Util.Same(w.Url.TrimEnd('/'), Url))) Webs.Insert(0, new WebData { Url = Url });
            Webs = Webs.OrderBy(w => w.Url.TrimEnd('/').Length).ToList();
            foreach (var w in Webs) w.Prepare(this);
        }

        // The hidden "User Information List" of the site collection, built from the tenant's principals and the site's groups.
        public ListData UserInfoList()
        {
            var list = new ListData { Title = "User Information List", Url = "_catalogs/users", Hidden = true, EnableVersioning = false };
            list.Fields.Add(new FieldData { Name = "Name", Title = "Account" });
            list.Fields.Add(new FieldData { Name = "EMail", Title = "Work email" });
            list.Prepare(Webs[0], false);
            // Every tenant user is listed in every site collection, and the list is rebuilt on
            // each call, while SharePoint's User Information List holds only principals that have
            // been added to that site collection.
            foreach (var p in Tenant.Users.Concat(Groups.Select(g => g.AsPrincipal())))
            {
                var type = p.Kind == Utilities.PrincipalType.User ? "Person" : p.Kind == Utilities.PrincipalType.SharePointGroup ? "SharePointGroup" : "DomainGroup";
                var item = new ItemData { Id = p.Id, List = list, UniqueId = TenantData.HashGuid("uil:" + Url + p.Id) };
                item.Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                {
                    { "Title", p.Title }, { "Name", p.LoginName }, { "EMail", p.Email }, { "ContentType", type }
                };
                list.Items.Add(item);
            }
            return list;
        }
    }

    internal sealed class WebData
    {
        public string Url, Title, TimeZone;
        public Guid Id;
        public uint Language = 1033;
        public List<ListData> Lists = new List<ListData>();
        [JsonIgnore] public SiteData Site;

        public string ServerRelativeUrl => Util.ServerRelative(Url);
        public WebData Parent => Site.Webs.Where(w => w != this && Util.IsUnder(Url, w.Url)).OrderByDescending(w => w.Url.Length).FirstOrDefault();

        public void Prepare(SiteData s)
        {
            Site = s;
            Url = Url.TrimEnd('/');
            if (Id == Guid.Empty) Id = TenantData.HashGuid("web:" + Url);
            if (Title == null) Title = Url.Substring(Url.LastIndexOf('/') + 1);
            Lists = Lists ?? new List<ListData>();
            foreach (var l in Lists) l.Prepare(this, true);
        }
    }

    internal sealed class ListData
    {
        private static readonly int[] LibraryTemplates = { 101, 109, 115, 119, 212, 700, 850, 851 };
        /// <summary>
        /// Lists get only these twelve built-in fields, each added when not already defined, while
        /// SharePoint lists carry many more hidden system fields.
        /// </summary>
        private static readonly string[][] BuiltIns =
        {
            new[] { "Title", "Text", "Title" }, new[] { "Created", "DateTime", "Created" }, new[] { "Modified", "DateTime", "Modified" },
            new[] { "Author", "User", "Created By" }, new[] { "Editor", "User", "Modified By" }, new[] { "ID", "Counter", "ID" },
            new[] { "_UIVersionString", "Text", "Version" }, new[] { "ContentTypeId", "ContentTypeId", "Content Type ID" },
            new[] { "ContentType", "Computed", "Content Type" }, new[] { "UniqueId", "Guid", "Unique Id" },
            new[] { "FileLeafRef", "File", "Name" }, new[] { "_ModerationStatus", "ModStat", "Approval Status" }
        };
        internal static readonly string[] ReadOnly = { "ID", "_UIVersionString", "ContentType", "UniqueId", "FileLeafRef", "_ModerationStatus" };

        public Guid Id;
        public string Title, Url, Description = "";
        public int Template = 100;
        public bool Hidden, EnableModeration, EnableVersioning = true, EnableMinorVersions, ForceCheckout;
        public List<string> Folders = new List<string>();
        public List<FieldData> Fields = new List<FieldData>();
        public List<ItemData> Items = new List<ItemData>();
        public List<string> ViewFields;
        [JsonIgnore] public WebData Web;
        [JsonIgnore] public int NextItemId = 1;

        public bool IsLibrary => LibraryTemplates.Contains(Template);
        public string ServerRelativeUrl => Web.ServerRelativeUrl.TrimEnd('/') + "/" + Url;
        public FieldData Field(string name) => Fields.FirstOrDefault(f => Util.Same(f.Name, name));

        public void Prepare(WebData web, bool withItems)
        {
            Web = web;
            if (Title == null) Title = Url ?? "List";
            if (Url == null) Url = (IsLibrary ? "" : "Lists/") + Title.Replace(" ", "");
            Url = Url.Trim('/');
            if (Id == Guid.Empty) Id = TenantData.HashGuid("list:" + web.Url + "/" + Url);
            if (ViewFields == null) ViewFields = IsLibrary ? new List<string> { "DocIcon", "LinkFilename", "Modified", "Editor" } : new List<string> { "LinkTitle" };
            Fields = Fields ?? new List<FieldData>();
            foreach (var b in BuiltIns.Reverse().Where(b => Field(b[0]) == null))
            {
                Fields.Insert(0, new FieldData { Name = b[0], Type = b[1], Title = b[2], Hidden = b[0] != "Title" && b[0] != "Created" && b[0] != "Modified" });
            }
            foreach (var f in Fields) f.Prepare(this);
            Items = Items ?? new List<ItemData>();
            NextItemId = Items.Select(i => i.Id).DefaultIfEmpty(0).Max() + 1;
            if (withItems) foreach (var i in Items) i.Prepare(this);
            var folders = (Folders ?? new List<string>()).Concat(Items.Select(i => i.Folder)).Select(f => (f ?? "").Trim('/')).Where(f => f.Length > 0);
            Folders = folders.SelectMany(f => f.Split('/').Select((s, n) => string.Join("/", f.Split('/').Take(n + 1))))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void Add(ItemData item)
        {
            item.Id = NextItemId++;
            item.UniqueId = Guid.NewGuid();
            Items.Add(item);
            item.Prepare(this);
            if (item.Folder.Length > 0 && !Folders.Contains(item.Folder, StringComparer.OrdinalIgnoreCase)) Folders.Add(item.Folder);
        }
    }

    internal sealed class FieldData
    {
        public Guid Id;
        public string Name, Title, Type = "Text", Description = "";
        public bool Required, Hidden;
        public string[] Choices;
        public Dictionary<string, object> Props = new Dictionary<string, object>();

        public void Prepare(ListData list)
        {
            if (Title == null) Title = Name;
            if (Id == Guid.Empty) Id = TenantData.HashGuid("field:" + list.Id + Name);
            Props = new Dictionary<string, object>(Props ?? new Dictionary<string, object>(), StringComparer.OrdinalIgnoreCase);
        }
    }

    internal sealed class ItemData
    {
        public int Id;
        public string Folder = "";
        public Guid UniqueId;
        public Dictionary<string, object> Values = new Dictionary<string, object>();
        public FileData File;
        [JsonIgnore] public ListData List;

        public void Prepare(ListData list)
        {
            List = list;
            if (Id == 0) Id = list.NextItemId++;
            if (UniqueId == Guid.Empty) UniqueId = TenantData.HashGuid("item:" + list.Id + "/" + Id);
            Folder = (Folder ?? "").Trim('/');
            var raw = Values ?? new Dictionary<string, object>();
            Values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in raw)
            {
                try
                {
                    Values[kv.Key] = Util.ToFieldValue(list.Field(kv.Key), kv.Value, list.Web.Site);
                }
                catch (ServerException e)
                {
                    throw new InvalidOperationException("SharePoint stand-in tenant file: item " + Id + " of list '" + list.Title + "', value '" + kv.Key + "': " + e.Message);
                }
            }
            if (!Values.ContainsKey("Created")) Values["Created"] = DateTime.UtcNow;
            if (!Values.ContainsKey("Modified")) Values["Modified"] = Values["Created"];
            File?.Prepare(this);
        }

        public string FileRef => List.ServerRelativeUrl + (Folder.Length > 0 ? "/" + Folder : "") + "/" + (File != null ? File.Name : Id + "_.000");

        public object Get(string name)
        {
            switch ((name ?? "").ToLowerInvariant())
            {
                case "id": return Id;
                case "uniqueid": case "guid": return UniqueId;
                case "fileleafref": return File != null ? File.Name : Id + "_.000";
                case "fileref": return FileRef;
                case "filedirref": return FileRef.Substring(0, FileRef.LastIndexOf('/'));
                // An item without a file always reports version 1.0 here, however often it is
                // edited, while in SharePoint a list item with versioning on gets a new version on
                // each update.
                case "_uiversionstring": return File != null ? File.Label : "1.0";
                case "_moderationstatus": return File != null ? File.ModerationStatus : 0;
                case "checkoutuser": return File?.CheckedOutBy == null ? null : List.Web.Site.Tenant.FindUser(File.CheckedOutBy)?.ToValue();
            }
            object v;
            if (Values.TryGetValue(name, out v)) return v;
            if (Util.Same(name, "ContentTypeId")) return List.IsLibrary ? "0x0101" : "0x01";
            if (Util.Same(name, "ContentType")) return List.IsLibrary ? "Document" : "Item";
            return null;
        }

        public Dictionary<string, object> AllValues()
        {
            var all = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in List.Fields) all[f.Name] = Get(f.Name);
            foreach (var kv in Values) all[kv.Key] = kv.Value;
            return all;
        }
    }

    internal sealed class FileData
    {
        public string Name, Content, ContentBase64, Version = "1.0", CheckedOutBy;
        public int ModerationStatus;
        public DateTime? Modified;
        public List<FileVersionData> Versions = new List<FileVersionData>();
        [JsonIgnore] public byte[] Bytes;
        [JsonIgnore] public int Major, Minor;
        [JsonIgnore] public bool NeverCheckedIn;
        [JsonIgnore] public ItemData Item;

        public string Label => Major + "." + Minor;

        public void Prepare(ItemData item)
        {
            Item = item;
            var parts = (Version ?? "1.0").Split('.');
            Major = int.Parse(parts[0], CultureInfo.InvariantCulture);
            Minor = parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0;
            if (Bytes == null) Bytes = ContentBase64 != null ? Convert.FromBase64String(ContentBase64) : Encoding.UTF8.GetBytes(Content ?? "");
            if (Modified == null) Modified = item.Values["Modified"] as DateTime? ?? DateTime.UtcNow;
            Versions = Versions ?? new List<FileVersionData>();
            foreach (var v in Versions.Where(v => v.Created == default(DateTime))) v.Created = Modified.Value;
        }

        // Keeps the current version in the history, then moves to the next major or minor version.
        public void NewVersion(bool major, string comment)
        {
            var list = Item.List;
            if (NeverCheckedIn && !major && list.EnableMinorVersions)
            {
                NeverCheckedIn = false;
                return;
            }
            if (list.EnableVersioning && !NeverCheckedIn) Versions.Add(new FileVersionData { Label = Label, Created = Modified ?? DateTime.UtcNow, Comment = comment });
            if (major || !list.EnableMinorVersions)
            {
                Major++;
                Minor = 0;
                ModerationStatus = list.EnableModeration ? 2 : 0;
            }
            else
            {
                Minor++;
                ModerationStatus = 3;
            }
            Modified = DateTime.UtcNow;
            Item.Values["Modified"] = Modified.Value;
            NeverCheckedIn = false;
        }
    }

    internal sealed class FileVersionData
    {
        public string Label, Comment = "";
        public DateTime Created;

        public int Id => int.Parse(Label.Split('.')[0], CultureInfo.InvariantCulture) * 512 + int.Parse((Label + ".0").Split('.')[1], CultureInfo.InvariantCulture);
    }

    internal sealed class FolderData
    {
        public ListData List;
        public string Path;
    }

    internal sealed class TermStoreData
    {
        public Guid Id;
        public string Name = "Taxonomy";
        public int DefaultLanguage = 1033;
        public List<TermSetData> TermSets = new List<TermSetData>();

        public void Prepare()
        {
            if (Id == Guid.Empty) Id = TenantData.HashGuid("termstore:" + Name);
            foreach (var s in TermSets)
            {
                if (s.Id == Guid.Empty) s.Id = TenantData.HashGuid("termset:" + s.Name);
                foreach (var t in s.All()) t.Prepare(s, DefaultLanguage);
            }
        }
    }

    internal sealed class TermSetData
    {
        public Guid Id;
        public string Name;
        public List<TermData> Terms = new List<TermData>();

        public IEnumerable<TermData> All() => Flatten(Terms);
        private static IEnumerable<TermData> Flatten(IEnumerable<TermData> terms) => (terms ?? new List<TermData>()).SelectMany(t => new[] { t }.Concat(Flatten(t.Terms)));
    }

    internal sealed class TermData
    {
        public Guid Id;
        public string Name;
        public List<LabelData> Labels = new List<LabelData>();
        public List<TermData> Terms = new List<TermData>();

        public void Prepare(TermSetData set, int language)
        {
            if (Id == Guid.Empty) Id = TenantData.HashGuid("term:" + set.Id + Name);
            Terms = Terms ?? new List<TermData>();
            if (Labels == null || Labels.Count == 0) Labels = new List<LabelData> { new LabelData { Language = language, Value = Name, IsDefaultForLanguage = true } };
            if (Name == null) Name = Labels[0].Value;
        }
    }

    internal sealed class LabelData
    {
        public int Language;
        public string Value;
        public bool IsDefaultForLanguage;
    }

    internal static class Util
    {
        public static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        public static string Norm(string url)
        {
            url = url ?? "";
            var q = url.IndexOfAny(new[] { '?', '#' });
            return (q >= 0 ? url.Substring(0, q) : url).TrimEnd('/');
        }

        public static bool IsUnder(string url, string baseUrl)
        {
            url = Norm(url);
            baseUrl = Norm(baseUrl);
            return Same(url, baseUrl) || url.StartsWith(baseUrl + "/", StringComparison.OrdinalIgnoreCase);
        }

        public static string ServerRelative(string url)
        {
            var p = Uri.UnescapeDataString(new Uri(url).AbsolutePath).TrimEnd('/');
            return p.Length == 0 ? "/" : p;
        }

        public static string Host(string url) => new Uri(url).GetLeftPart(UriPartial.Authority);

        public static IEnumerable<object> Many(object v)
        {
            if (v is JArray a) return a.Select(x => x is JValue j ? j.Value : x);
            if (v is IEnumerable e && !(v is string)) return e.Cast<object>();
            return new[] { v };
        }

        // Brings a value from the tenant file or from CSOM code into the form the field type keeps.
        public static object ToFieldValue(FieldData field, object v, SiteData site)
        {
            if (v is JValue jv) v = jv.Value;
            if (v == null) return null;
            var type = field?.Type ?? "";
            var inv = CultureInfo.InvariantCulture;
            switch (type)
            {
                case "User":
                case "UserMulti":
                    var users = Many(v).Where(x => x != null).Select(x => ToUser(x, site)).ToArray();
                    return type == "UserMulti" ? (object)users : users.FirstOrDefault();
                case "DateTime":
                    return v is DateTime ? v : DateTime.Parse(Convert.ToString(v, inv), inv, DateTimeStyles.RoundtripKind);
                case "Number":
                case "Currency":
                case "Integer":
                    return Convert.ToDouble(v, inv);
                case "Boolean":
                    return v is bool ? v : Convert.ToString(v, inv) == "1" || Same(Convert.ToString(v, inv), "true");
                case "MultiChoice":
                    return Many(v).Select(x => Convert.ToString(x, inv)).ToArray();
            }
            if (v is JArray) return Many(v).Select(x => Convert.ToString(x, inv)).ToArray();
            if (v is JToken) return v.ToString();
            return v;
        }

        private static FieldUserValue ToUser(object x, SiteData site)
        {
            var fv = x as FieldUserValue;
            if (fv != null && fv.LookupId != 0 && fv.Login != null) return fv;
            var p = site.Tenant.FindPrincipal(site, fv == null ? x : fv.Login ?? (object)fv.LookupId);
            if (p == null) throw new ServerException("The user does not exist or is not unique.");
            return p.ToValue();
        }
    }
}
