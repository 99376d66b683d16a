// Stand-in for Microsoft cloud services: the in-memory tenant of the cloud stand-in, loaded from the tester's JSON file, see stubs/Cloud/README.md
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldevia.CloudStandIn
{
    /// <summary>One write, for delta queries: an object changed/removed, or a group membership added/removed.</summary>
    internal class Change
    {
        public long Seq;
        public string Kind, Id, MemberId, MemberType;
        public bool Removed;
    }

    internal class CloudData
    {
        public const string UserType = "#microsoft.graph.user", GroupType = "#microsoft.graph.group";
        public string TenantId = "7d3c1c4e-5f1a-4b7e-9d2a-3c6e0f1a2b3c";
        public List<string> Domains = new List<string>();
        public int PageSize = 100;
        public string EmbedlyKey;
        public List<JObject> Users = new List<JObject>(), Groups = new List<JObject>(), Teams = new List<JObject>(), Apps = new List<JObject>();
        public Dictionary<string, List<string>> Members = Dict<List<string>>(), Owners = Dict<List<string>>();
        public Dictionary<string, List<JObject>> InstalledApps = Dict<List<JObject>>();
        public Dictionary<string, JObject> Operations = Dict<JObject>();
        public Dictionary<string, string> Pages = Dict<string>();
        public JObject AppInsights = new JObject(), Reach;
        public List<Change> Log = new List<Change>();
        public long Seq;

        public string Domain
        {
            get { return Domains.FirstOrDefault() ?? "contoso.onmicrosoft.com"; }
        }

        public static CloudData Load(string file)
        {
            JObject j;
            using (var reader = new JsonTextReader(File.OpenText(file)))
            {
                j = JObject.Load(reader);
            }
            var d = new CloudData();
            var tenant = j["tenant"] as JObject;
            if (tenant != null)
            {
                d.TenantId = (string)tenant["id"] ?? d.TenantId;
                d.Domains = tenant["domains"]?.Values<string>().ToList() ?? d.Domains;
            }
            d.PageSize = (int?)j["pageSize"] ?? d.PageSize;
            d.EmbedlyKey = (string)j["embedlyKey"];
            d.Reach = j["reach"] as JObject;
            d.AppInsights = j["appInsights"] as JObject ?? d.AppInsights;
            foreach (var p in (j["pages"] as JObject)?.Properties() ?? Enumerable.Empty<JProperty>()) d.Pages[p.Name] = (string)p.Value;
            d.Users = Objects(j["users"]);
            d.Groups = Objects(j["groups"]);
            d.Apps = Objects(j["teamsApps"]);
            foreach (var g in d.Groups)
            {
                string gid = (string)g["id"];
                d.Members[gid] = d.Resolve(g, "members");
                d.Owners[gid] = d.Resolve(g, "owners");
            }
            foreach (var t in Objects(j["teams"]))
            {
                var g = d.Group((string)t["id"]);
                if (g == null) throw new InvalidDataException("team '" + t["id"] + "': no group with that id");
                t["displayName"] = t["displayName"] ?? g["displayName"];
                d.Teams.Add(t);
            }
            return d;
        }

        private static List<JObject> Objects(JToken t)
        {
            var list = (t as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // An object without an id gets a new random GUID at every load, so its id changes
            // between runs, unlike a directory object's fixed id.
            foreach (var o in list.Where(o => o["id"] == null)) o["id"] = Guid.NewGuid().ToString();
            return list;
        }

        private List<string> Resolve(JObject group, string prop)
        {
            var ids = new List<string>();
            foreach (var x in group[prop]?.Values<string>() ?? Enumerable.Empty<string>())
            {
                var o = (JObject)User(x) ?? Group(x);
                if (o == null) throw new InvalidDataException("group '" + group["displayName"] + "': unknown " + prop + " entry '" + x + "'");
                ids.Add((string)o["id"]);
            }
            group.Remove(prop);
            return ids;
        }

        public static Dictionary<string, T> Dict<T>() => new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        public static bool Same(JToken a, string b) => a != null && b != null && string.Equals((string)a, b, StringComparison.OrdinalIgnoreCase);

        public JObject User(string idOrUpn) => Users.FirstOrDefault(u => Same(u["id"], idOrUpn) || Same(u["userPrincipalName"], idOrUpn));

        public JObject Group(string id) => Groups.FirstOrDefault(g => Same(g["id"], id));

        public string TypeOf(string id) => Users.Any(u => Same(u["id"], id)) ? UserType : Group(id) != null ? GroupType : null;

        public JObject DirectoryObject(string id) => Users.FirstOrDefault(u => Same(u["id"], id)) ?? Group(id);

        public void Touch(string kind, string id) => Log.Add(new Change { Seq = ++Seq, Kind = kind, Id = id });

        public void TouchMember(string groupId, string memberId, string memberType, bool removed)
        {
            Log.Add(new Change { Seq = ++Seq, Kind = "group", Id = groupId, MemberId = memberId, MemberType = memberType, Removed = removed });
        }
    }
}
