// Stand-in for Microsoft Graph (users, groups, members, owners, delta, teams, Teams app catalog) over the in-memory tenant, see stubs/Cloud/README.md
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Meldevia.CloudStandIn
{
    internal class GraphRoutes
    {
        private static readonly Regex BadNickname = new Regex(@"[@()\\\[\]"";:.<>, ]|[^\x20-\x7E]");
        private readonly CloudData _d;

        public GraphRoutes(CloudData data) => _d = data;

        public Resp Handle(Req r, JObject claims)
        {
            var rest = r.Seg.Skip(2).ToArray();
            lock (_d)
            {
                switch (r.At(1))
                {
                    case "me":
                        var me = _d.User((string)claims["oid"] ?? (string)claims["upn"]);
                        if (me == null) throw HttpError.Graph(400, "BadRequest", "/me request is only valid with delegated authentication flow.");
                        return Users(r, new[] { (string)me["id"] }.Concat(rest).ToArray());
                    case "users":
                        return Users(r, rest);
                    case "groups":
                        return Groups(r, rest);
                    case "directoryObjects":
                        var o = rest.Length == 1 ? _d.DirectoryObject(rest[0]) : null;
                        return r.Method == "GET" && o != null ? One(r, o) : throw NotFound(r.At(2));
                    case "teams":
                        return Teams(r, rest);
                    case "appCatalogs":
                        if (r.At(2) == "teamsApps") return Apps(r, rest.Skip(1).ToArray());
                        break;
                }
            }
            throw HttpError.Graph(400, "BadRequest", "Resource not found for the segment '" + r.At(1) + "'.");
        }

        private static HttpError NotFound(string id)
        {
            return HttpError.Graph(404, "Request_ResourceNotFound", "Resource '" + id + "' does not exist or one of its queried reference-property objects are not present.");
        }

        private static HttpError BadRequest(string message) => HttpError.Graph(400, "Request_BadRequest", message);

        private static HttpError NotAllowed(Req r)
        {
            return HttpError.Graph(405, "Request_BadRequest", "The HTTP method '" + r.Method + "' is not allowed for " + r.Path);
        }

        private string Url(Req r, string pathAndQuery) => r.Base + "/" + r.At(0) + "/" + pathAndQuery;

        private Resp One(Req r, JObject o, int status = 200)
        {
            var res = ODataQuery.Project(o, r["$select"], null);
            res.AddFirst(new JProperty("@odata.context", Url(r, "$metadata#" + r.At(1) + "/$entity")));
            return Resp.Json(status, res);
        }

        /// <summary>A collection answer with $filter, $search, $count, $top, $select and @odata.nextLink paging.</summary>
        private Resp List(Req r, IEnumerable<JObject> items, Func<JObject, string> typeOf)
        {
            var list = items.ToList();
            if (r["$filter"] != null) list = list.Where(ODataQuery.Filter(r["$filter"])).ToList();
            if (r["$search"] != null)
            {
                if (!string.Equals(r.Headers["ConsistencyLevel"], "eventual", StringComparison.OrdinalIgnoreCase))
                {
                    throw HttpError.Graph(400, "Request_UnsupportedQuery", "Request with $search query parameter only works through MSGraph with a special request header: 'ConsistencyLevel: eventual'");
                }
                list = list.Where(ODataQuery.Search(r["$search"].Trim())).ToList();
            }
            int top, skip;
            if (r["$top"] != null && (!int.TryParse(r["$top"], out top) || top < 1 || top > 999))
            {
                throw BadRequest("Invalid page size specified: '" + r["$top"] + "'. Must be between 1 and 999 inclusive.");
            }
            int size = r["$top"] != null ? int.Parse(r["$top"]) : _d.PageSize;
            int.TryParse(r["$skiptoken"] ?? "0", out skip);
            var res = new JObject { ["@odata.context"] = Url(r, "$metadata#" + string.Join("/", r.Seg.Skip(1))) };
            // $count=true is honoured here without any request header, whereas Microsoft Graph
            // answers $count on directory objects only when the ConsistencyLevel: eventual header
            // is sent.
            if (string.Equals(r["$count"], "true", StringComparison.OrdinalIgnoreCase)) res["@odata.count"] = list.Count;
            res["value"] = new JArray(list.Skip(skip).Take(size).Select(o => ODataQuery.Project(o, r["$select"], typeOf?.Invoke(o))));
            if (skip + size < list.Count)
            {
                var q = r.Q.Where(kv => kv.Key != "$skiptoken").Select(kv => Uri.EscapeDataString(kv.Key).Replace("%24", "$") + "=" + Uri.EscapeDataString(kv.Value));
                // The $skiptoken in this nextLink is the plain item offset into the filtered list,
                // while Microsoft Graph issues an opaque token that clients must pass back
                // unchanged.
                res["@odata.nextLink"] = r.Base + r.Path + "?" + string.Join("&", q.Concat(new[] { "$skiptoken=" + (skip + size) }));
            }
            return Resp.Json(200, res);
        }

        private Func<JObject, string> DirType() => o => _d.TypeOf((string)o["id"]);

        private Resp Users(Req r, string[] rest)
        {
            if (rest.Length == 0)
            {
                if (r.Method == "GET") return List(r, _d.Users, null);
                throw NotAllowed(r);
            }
            if (rest[0] == "delta" && rest.Length == 1) return Delta(r, "user");
            var user = _d.User(rest[0]);
            if (user == null) throw NotFound(rest[0]);
            string id = (string)user["id"];
            if (rest.Length == 1) return Item(r, user, "user", () => DeleteObject(id, _d.Users, user, "user"));
            if (rest.Length == 2 && (rest[1] == "memberOf" || rest[1] == "transitiveMemberOf") && r.Method == "GET")
            {
                return List(r, MemberOf(id, rest[1] == "transitiveMemberOf"), DirType());
            }
            throw NotAllowed(r);
        }

        private Resp Item(Req r, JObject o, string kind, Action delete)
        {
            if (r.Method == "GET") return One(r, o);
            if (r.Method == "DELETE")
            {
                delete();
                return Resp.Empty(204);
            }
            if (r.Method != "PATCH") throw NotAllowed(r);
            var body = r.Json();
            body.Remove("id");
            if (kind == "group" && body["mailNickname"] != null) CheckNickname((string)body["mailNickname"], (string)o["id"]);
            if (kind == "user" && body["userPrincipalName"] != null && !CloudData.Same(_d.User((string)body["userPrincipalName"])?["id"], (string)o["id"]) && _d.User((string)body["userPrincipalName"]) != null)
            {
                throw BadRequest("Another object with the same value for property userPrincipalName already exists.");
            }
            // Every body property is copied onto the object as it is, with no check against the
            // resource schema, whereas Microsoft Graph rejects properties that the resource type
            // does not define.
            foreach (var p in body.Properties()) o[p.Name] = p.Value;
            _d.Touch(kind, (string)o["id"]);
            return Resp.Empty(204);
        }

        /// <summary>
        /// The object leaves memory at once, while Microsoft Graph moves deleted users and
        /// Microsoft 365 groups into deletedItems, from where they can still be restored.
        /// </summary>
        private void DeleteObject(string id, List<JObject> list, JObject o, string kind)
        {
            list.Remove(o);
            foreach (var g in _d.Groups)
            {
                string gid = (string)g["id"];
                if (_d.Members[gid].RemoveAll(m => CloudData.Same(m, id)) > 0)
                {
                    _d.TouchMember(gid, id, kind == "user" ? CloudData.UserType : CloudData.GroupType, true);
                }
                _d.Owners[gid].RemoveAll(m => CloudData.Same(m, id));
            }
            if (kind == "group")
            {
                _d.Members.Remove(id);
                _d.Owners.Remove(id);
                _d.Teams.RemoveAll(t => CloudData.Same(t["id"], id));
            }
            _d.Touch(kind, id);
        }

        /// <summary>
        /// Only groups are collected here, so memberOf never lists the directory roles or
        /// administrative units that Microsoft Graph also returns for this navigation.
        /// </summary>
        private IEnumerable<JObject> MemberOf(string id, bool transitive)
        {
            var found = new List<string>();
            var queue = new Queue<string>(new[] { id });
            while (queue.Count > 0)
            {
                var cur = queue.Dequeue();
                foreach (var g in _d.Groups.Where(g => _d.Members[(string)g["id"]].Contains(cur, StringComparer.OrdinalIgnoreCase)))
                {
                    string gid = (string)g["id"];
                    if (!found.Contains(gid, StringComparer.OrdinalIgnoreCase))
                    {
                        found.Add(gid);
                        if (transitive) queue.Enqueue(gid);
                    }
                }
            }
            return found.Select(_d.Group);
        }

        private IEnumerable<JObject> TransitiveMembers(string gid)
        {
            var found = new List<string>();
            var queue = new Queue<string>(new[] { gid });
            while (queue.Count > 0)
            {
                foreach (var m in _d.Members[queue.Dequeue()].Where(m => !found.Contains(m, StringComparer.OrdinalIgnoreCase)))
                {
                    found.Add(m);
                    if (_d.Group(m) != null) queue.Enqueue(m);
                }
            }
            return found.Select(_d.DirectoryObject);
        }

        private void CheckNickname(string nick, string selfId)
        {
            if (string.IsNullOrWhiteSpace(nick) || nick.Length > 64 || BadNickname.IsMatch(nick))
            {
                throw BadRequest("Invalid value specified for property 'mailNickname' of resource 'Group'.");
            }
            if (_d.Groups.Any(g => CloudData.Same(g["mailNickname"], nick) && !CloudData.Same(g["id"], selfId)))
            {
                throw HttpError.Graph(400, "Request_BadRequest", "Another object with the same value for property mailNickname already exists.");
            }
        }

        private string RefId(string odataId)
        {
            var id = (odataId ?? "").TrimEnd('/').Split('/').LastOrDefault() ?? "";
            var m = Regex.Match(id, @"^\w+\('([^']*)'\)$");
            id = m.Success ? m.Groups[1].Value : id;
            var o = _d.User(id) ?? _d.Group(id);
            if (o == null) throw NotFound(id);
            return (string)o["id"];
        }

        private Resp Groups(Req r, string[] rest)
        {
            if (rest.Length == 0)
            {
                if (r.Method == "GET") return List(r, _d.Groups, null);
                if (r.Method != "POST") throw NotAllowed(r);
                var body = r.Json();
                foreach (var p in new[] { "displayName", "mailNickname", "mailEnabled", "securityEnabled" }.Where(p => body[p] == null))
                {
                    throw BadRequest("A value is required for property '" + p + "' of resource 'Group'.");
                }
                CheckNickname((string)body["mailNickname"], null);
                var binds = body.Properties().Where(p => p.Name.EndsWith("@odata.bind")).ToList();
                var owners = binds.Where(p => p.Name.StartsWith("owners")).SelectMany(p => p.Value.Values<string>()).Select(RefId).ToList();
                var members = binds.Where(p => p.Name.StartsWith("members")).SelectMany(p => p.Value.Values<string>()).Select(RefId).ToList();
                binds.ForEach(p => p.Remove());
                string id = Guid.NewGuid().ToString();
                body["id"] = id;
                body["createdDateTime"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
                body["mail"] = (bool)body["mailEnabled"] ? body["mailNickname"] + "@" + _d.Domain : null;
                body["groupTypes"] = body["groupTypes"] ?? new JArray();
                _d.Groups.Add(body);
                _d.Members[id] = new List<string>();
                _d.Owners[id] = owners.Distinct().ToList();
                _d.Touch("group", id);
                foreach (var m in members.Distinct())
                {
                    _d.Members[id].Add(m);
                    _d.TouchMember(id, m, _d.TypeOf(m), false);
                }
                return One(r, body, 201);
            }
            if (rest[0] == "delta" && rest.Length == 1) return Delta(r, "group");
            var group = _d.Group(rest[0]);
            if (group == null) throw NotFound(rest[0]);
            string gid = (string)group["id"];
            if (rest.Length == 1) return Item(r, group, "group", () => DeleteObject(gid, _d.Groups, group, "group"));
            string nav = rest[1];
            if (nav == "team") return rest.Length == 2 ? GroupTeam(r, group) : Teams(r, new[] { gid }.Concat(rest.Skip(2)).ToArray());
            if (r.Method == "GET" && rest.Length == 2)
            {
                switch (nav)
                {
                    case "members": return List(r, _d.Members[gid].Select(_d.DirectoryObject), DirType());
                    case "owners": return List(r, _d.Owners[gid].Select(_d.DirectoryObject), DirType());
                    case "transitiveMembers": return List(r, TransitiveMembers(gid), DirType());
                    case "memberOf": return List(r, MemberOf(gid, false), DirType());
                    case "transitiveMemberOf": return List(r, MemberOf(gid, true), DirType());
                }
            }
            if (nav != "members" && nav != "owners") throw NotAllowed(r);
            var refs = nav == "members" ? _d.Members[gid] : _d.Owners[gid];
            if (r.Method == "POST" && rest.Length == 3 && rest[2] == "$ref")
            {
                string mid = RefId((string)r.Json()["@odata.id"]);
                if (refs.Contains(mid, StringComparer.OrdinalIgnoreCase))
                {
                    throw BadRequest("One or more added object references already exist for the following modified properties: '" + nav + "'.");
                }
                if (nav == "owners" && _d.TypeOf(mid) != CloudData.UserType) throw BadRequest("Only users can be owners of a group.");
                refs.Add(mid);
                if (nav == "members") _d.TouchMember(gid, mid, _d.TypeOf(mid), false);
                return Resp.Empty(204);
            }
            if (r.Method == "DELETE" && rest.Length == 4 && rest[3] == "$ref")
            {
                if (refs.RemoveAll(m => CloudData.Same(m, rest[2])) == 0) throw NotFound(rest[2]);
                if (nav == "members") _d.TouchMember(gid, rest[2], _d.TypeOf(rest[2]) ?? CloudData.UserType, true);
                return Resp.Empty(204);
            }
            throw NotAllowed(r);
        }

        /// <summary>Delta query: first round lists everything; a $deltatoken lists what the change log holds after it.</summary>
        private Resp Delta(Req r, string kind)
        {
            long from = -1, to = _d.Seq;
            int offset = 0;
            string select = r["$select"];
            try
            {
                if (r["$skiptoken"] != null)
                {
                    // Skip tokens here are readable sequence numbers in the form from_to_offset,
                    // and delta tokens are a single sequence number, while Microsoft Graph issues
                    // opaque tokens for both.
                    var p = r["$skiptoken"].Split('_');
                    from = long.Parse(p[0]);
                    to = long.Parse(p[1]);
                    offset = int.Parse(p[2]);
                }
                else if (r["$deltatoken"] != null) from = long.Parse(r["$deltatoken"]);
            }
            catch (Exception)
            {
                throw HttpError.Graph(400, "Request_BadRequest", "Invalid delta or skip token.");
            }
            bool withMembers = string.IsNullOrEmpty(select) || select.Split(',').Any(s => s.Trim() == "members");
            string props = select == null ? null : string.Join(",", select.Split(',').Where(s => s.Trim() != "members"));
            var items = new List<JObject>();
            var window = _d.Log.Where(c => c.Seq > from && c.Seq <= to && c.Kind == kind).ToList();
            var ids = from < 0 ? (kind == "user" ? _d.Users : _d.Groups).Select(o => (string)o["id"]).ToList() : window.Select(c => c.Id).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            foreach (var id in ids)
            {
                var o = kind == "user" ? _d.Users.FirstOrDefault(u => CloudData.Same(u["id"], id)) : _d.Group(id);
                if (o == null)
                {
                    items.Add(new JObject { ["id"] = id, ["@removed"] = new JObject { ["reason"] = "deleted" } });
                    continue;
                }
                var item = ODataQuery.Project(o, props, null);
                if (kind == "group" && withMembers)
                {
                    var changes = from < 0
                        ? _d.Members[id].Select(m => new Change { MemberId = m, MemberType = _d.TypeOf(m) })
                        : window.Where(c => c.MemberId != null && CloudData.Same(c.Id, id)).GroupBy(c => c.MemberId, StringComparer.OrdinalIgnoreCase).Select(g => g.Last());
                    var delta = new JArray(changes.Select(c =>
                    {
                        var m = new JObject { ["@odata.type"] = c.MemberType, ["id"] = c.MemberId };
                        if (!_d.Members[id].Contains(c.MemberId, StringComparer.OrdinalIgnoreCase))
                        {
                            m["@removed"] = new JObject { ["reason"] = "deleted" };
                        }
                        return m;
                    }));
                    if (delta.Count > 0 || from < 0) item["members@delta"] = delta;
                }
                items.Add(item);
            }
            string sel = select == null ? "" : "&$select=" + Uri.EscapeDataString(select);
            string path = r.At(1) + "/delta?";
            var res = new JObject { ["@odata.context"] = Url(r, "$metadata#" + r.At(1) + "/delta"), ["value"] = new JArray(items.Skip(offset).Take(_d.PageSize)) };
            if (offset + _d.PageSize < items.Count)
            {
                res["@odata.nextLink"] = Url(r, path + "$skiptoken=" + from + "_" + to + "_" + (offset + _d.PageSize) + sel);
            }
            else res["@odata.deltaLink"] = Url(r, path + "$deltatoken=" + to + sel);
            return Resp.Json(200, res);
        }

        private Resp GroupTeam(Req r, JObject group)
        {
            string gid = (string)group["id"];
            var team = _d.Teams.FirstOrDefault(t => CloudData.Same(t["id"], gid));
            if (r.Method == "GET" || r.Method == "PATCH") return Teams(r, new[] { gid });
            if (r.Method != "PUT") throw NotAllowed(r);
            if (team != null) throw HttpError.Graph(409, "Conflict", "Team already exists for group '" + gid + "'.");
            if (_d.Owners[gid].Count == 0)
            {
                throw HttpError.Graph(403, "AccessDenied", "Failed to execute Templates backend request CreateTeamFromGroupRequest: the group has no owner.");
            }
            team = NewTeam(gid, r.Json());
            return One(r, team, 201).With("Location", Url(r, "teams('" + gid + "')"));
        }

        private JObject NewTeam(string gid, JObject body)
        {
            var team = new JObject { ["id"] = gid, ["displayName"] = _d.Group(gid)["displayName"], ["description"] = _d.Group(gid)["description"], ["isArchived"] = false };
            foreach (var p in body.Properties().Where(p => !p.Name.Contains("@odata"))) team[p.Name] = p.Value;
            team["webUrl"] = _d.Group(gid)["webUrl"] ?? "https://teams.microsoft.com/l/team/" + gid;
            _d.Teams.Add(team);
            return team;
        }

        private Resp Teams(Req r, string[] rest)
        {
            if (rest.Length == 0 && r.Method == "POST")
            {
                // Asynchronous creation from a group: 202 with the operation in Location.
                var body = r.Json();
                string gid = RefId((string)body["group@odata.bind"]);
                if (_d.Group(gid) == null || _d.Teams.Any(t => CloudData.Same(t["id"], gid)))
                {
                    throw HttpError.Graph(409, "Conflict", "Team cannot be created for '" + gid + "'.");
                }
                body.Remove("group@odata.bind");
                body.Remove("template@odata.bind");
                NewTeam(gid, body);
                string op = Guid.NewGuid().ToString(), now = DateTime.UtcNow.ToString("o");
                // The operation is stored as already succeeded and the team exists before the 202
                // goes out, while in Microsoft Graph the operation starts as not started or in
                // progress and callers must poll until the team is ready.
                _d.Operations[op] = new JObject
                {
                    ["id"] = op, ["operationType"] = "createTeam", ["createdDateTime"] = now, ["status"] = "succeeded", ["lastActionDateTime"] = now,
                    ["attemptsCount"] = 1, ["targetResourceId"] = gid, ["targetResourceLocation"] = "/teams('" + gid + "')", ["error"] = null
                };
                return Resp.Empty(202).With("Location", "/teams('" + gid + "')/operations('" + op + "')").With("Content-Location", "/teams('" + gid + "')");
            }
            var team = rest.Length > 0 ? _d.Teams.FirstOrDefault(t => CloudData.Same(t["id"], rest[0])) : null;
            if (team == null) throw HttpError.Graph(404, "NotFound", "No team found with Group Id " + (rest.Length > 0 ? rest[0] : ""));
            string tid = (string)team["id"];
            if (rest.Length == 1) return Item(r, team, "team", () => { throw NotAllowed(r); });
            if (rest[1] == "operations" && rest.Length == 3 && r.Method == "GET")
            {
                JObject op;
                return _d.Operations.TryGetValue(rest[2], out op) ? Resp.Json(200, op) : throw NotFound(rest[2]);
            }
            if (rest[1] != "installedApps") throw NotAllowed(r);
            List<JObject> installed;
            if (!_d.InstalledApps.TryGetValue(tid, out installed)) _d.InstalledApps[tid] = installed = new List<JObject>();
            if (rest.Length == 2 && r.Method == "GET")
            {
                bool expand = (r["$expand"] ?? "").Contains("teamsApp");
                return List(r, installed.Select(i => expand ? new JObject { ["id"] = i["id"], ["teamsApp"] = Without(_d.Apps.First(a => CloudData.Same(a["id"], (string)i["teamsAppId"])), "appDefinitions") } : new JObject { ["id"] = i["id"] }), null);
            }
            if (rest.Length == 2 && r.Method == "POST")
            {
                string bind = ((string)r.Json()["teamsApp@odata.bind"] ?? "").TrimEnd('/');
                string appId = bind.Split('/').Last();
                if (!_d.Apps.Any(a => CloudData.Same(a["id"], appId)))
                {
                    throw HttpError.Graph(404, "NotFound", "App '" + appId + "' was not found in the app catalog.");
                }
                if (installed.Any(i => CloudData.Same(i["teamsAppId"], appId)))
                {
                    throw HttpError.Graph(409, "Conflict", "App is already installed in the team.");
                }
                installed.Add(new JObject { ["id"] = Guid.NewGuid().ToString(), ["teamsAppId"] = appId });
                return Resp.Empty(201);
            }
            if (rest.Length == 3 && r.Method == "DELETE")
            {
                return installed.RemoveAll(i => CloudData.Same(i["id"], rest[2])) > 0 ? Resp.Empty(204) : throw NotFound(rest[2]);
            }
            throw NotAllowed(r);
        }

        private Resp Apps(Req r, string[] rest)
        {
            if (rest.Length == 0 && r.Method == "GET")
            {
                bool expand = (r["$expand"] ?? "").Contains("appDefinitions");
                return List(r, _d.Apps.Select(a => expand ? a : Without(a, "appDefinitions")), null);
            }
            if (rest.Length == 0 && r.Method == "POST")
            {
                var manifest = Manifest(r);
                string externalId = (string)manifest["id"];
                if (_d.Apps.Any(a => CloudData.Same(a["externalId"], externalId)))
                {
                    throw HttpError.Graph(409, "Conflict", "App with same id already exists in the tenant.");
                }
                string id = Guid.NewGuid().ToString();
                var app = new JObject { ["id"] = id, ["externalId"] = externalId, ["displayName"] = manifest["name"]?["short"], ["distributionMethod"] = "organization" };
                app["appDefinitions"] = new JArray(Definition(id, manifest));
                _d.Apps.Add(app);
                return One(r, Without(app, "appDefinitions"), 201);
            }
            var existing = rest.Length > 0 ? _d.Apps.FirstOrDefault(a => CloudData.Same(a["id"], rest[0])) : null;
            if (existing == null)
            {
                throw HttpError.Graph(404, "NotFound", "App '" + (rest.Length > 0 ? rest[0] : "") + "' was not found in the app catalog.");
            }
            if (rest.Length == 1 && r.Method == "DELETE")
            {
                _d.Apps.Remove(existing);
                foreach (var list in _d.InstalledApps.Values) list.RemoveAll(i => CloudData.Same(i["teamsAppId"], (string)existing["id"]));
                return Resp.Empty(204);
            }
            if (rest.Length == 1 && r.Method == "GET") return One(r, existing);
            bool update = (rest.Length == 1 && r.Method == "PUT") || (rest.Length == 2 && rest[1] == "appDefinitions" && r.Method == "POST");
            if (!update) throw NotAllowed(r);
            var m = Manifest(r);
            if (!CloudData.Same(existing["externalId"], (string)m["id"]))
            {
                throw BadRequest("The manifest id does not match the app's externalId '" + existing["externalId"] + "'.");
            }
            var def = Definition((string)existing["id"], m);
            existing["displayName"] = def["displayName"];
            ((JArray)(existing["appDefinitions"] ?? (existing["appDefinitions"] = new JArray()))).Add(def);
            return r.Method == "PUT" ? Resp.Empty(204) : Resp.Json(201, def);
        }

        private static JObject Without(JObject o, string prop)
        {
            var c = (JObject)o.DeepClone();
            c.Remove(prop);
            return c;
        }

        private static JObject Definition(string appId, JObject manifest)
        {
            return new JObject
            {
                ["id"] = Guid.NewGuid().ToString(), ["teamsAppId"] = appId, ["displayName"] = manifest["name"]?["short"],
                ["version"] = manifest["version"], ["publishingState"] = "published"
            };
        }

        /// <summary>Reads manifest.json from the zip package in the request body.</summary>
        private static JObject Manifest(Req r)
        {
            try
            {
                using (var zip = new ZipArchive(new MemoryStream(r.Body), ZipArchiveMode.Read))
                {
                    var entry = zip.Entries.FirstOrDefault(e => e.FullName.Equals("manifest.json", StringComparison.OrdinalIgnoreCase));
                    if (entry == null) throw BadRequest("The app package has no manifest.json.");
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        var manifest = JObject.Parse(reader.ReadToEnd());
                        if (manifest["id"] == null || manifest["name"]?["short"] == null || manifest["version"] == null)
                        {
                            throw BadRequest("The app manifest needs id, name.short and version.");
                        }
                        return manifest;
                    }
                }
            }
            catch (InvalidDataException e)
            {
                throw BadRequest("The app package is not a valid zip file: " + e.Message);
            }
            catch (Newtonsoft.Json.JsonException e)
            {
                throw BadRequest("manifest.json is not valid JSON: " + e.Message);
            }
        }
    }
}
