/*
 * Reads users and groups from Microsoft Graph: lookups by login or group id, transitive
 * memberships, and prefix searches. Every request goes through Get, which makes a fresh web client
 * from ADClientFactory and turns a 401 into TokenExpiredException. GetObject and GetList turn a
 * 404 into null or an empty list, so absent users and groups are skipped instead of failing.
 * Searches send the ConsistencyLevel eventual header that Graph's $search on directory objects
 * requires.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Briretro.BLL.Objects;
using Briretro.BLL.Services;
using Briretro.IL;
using Newtonsoft.Json.Linq;

namespace Briretro.BLL.Managers
{
    // The tenant's Azure AD through Microsoft Graph (v1.0) with the app's token.
    public class ADManager : IADManager
    {
        private const string Graph = ADClientFactory.GraphResource + "/v1.0/";
        /// <summary>
        /// These are the fields ToAzureUser reads; otherMails is the fallback for users without
        /// mail.
        /// </summary>
        private const string UserFields = "id,displayName,mail,otherMails,userPrincipalName,department,accountEnabled";
        private const string UserType = "#microsoft.graph.user";
        private const string GroupType = "#microsoft.graph.group";
        private readonly ADClientFactory _clientFactory;

        public ADManager(ADClientFactory clientFactory)
        {
            _clientFactory = clientFactory;
        }

        // The user with this login (user principal name), null when there is none.
        public AzureUser GetUser(string loginName)
        {
            // The login is escaped so characters such as # or / stay inside the path segment.
            var user = GetObject($"users/{Uri.EscapeDataString(loginName)}?$select={UserFields}");
            return user == null ? null : ToAzureUser(user);
        }

        public IEnumerable<UserDetails> GetUsers(IEnumerable<string> loginNames)
        {
            // Makes one request per login. Unknown logins are dropped, so the result can be
            // shorter than the input and does not line up with it by position.
            return loginNames.Select(login => GetObject($"users/{Uri.EscapeDataString(login)}?$select={UserFields}"))
                .Where(u => u != null).Select(u => u.ToObject<UserDetails>()).ToList();
        }

        // Each group that exists, with the users among its members and the members of its nested groups.
        public IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds)
        {
            var groups = new List<AzureGroup>();
            foreach (var id in groupIds)
            {
                // Groups that return 404 are left out of the result.
                var group = GetObject($"groups/{id}?$select=id,displayName");
                if (group != null)
                {
                    // transitiveMembers can return users, groups and devices. Only user objects
                    // are kept, and all pages are followed.
                    groups.Add(new AzureGroup
                    {
                        Id = id,
                        DisplayName = (string)group["displayName"],
                        Users = GetList($"groups/{id}/transitiveMembers?$select={UserFields}", true)
                            .Where(m => (string)m["@odata.type"] == UserType).Select(ToAzureUser).ToList()
                    });
                }
            }

            return groups;
        }

        // Ids of the groups the user is a member of, directly or through nested groups.
        public IEnumerable<Guid> UserRoles(string loginName)
        {
            // Only group objects are kept, since transitiveMemberOf can also return directory
            // roles. A user that is not found yields an empty list.
            return GetList($"users/{Uri.EscapeDataString(loginName)}/transitiveMemberOf?$select=id", true)
                .Where(g => (string)g["@odata.type"] == GroupType).Select(g => Guid.Parse((string)g["id"])).ToList();
        }

        public bool UserIsInRole(string loginName, IEnumerable<Guid> groupIds)
        {
            // Returns false for an unknown user and for an empty group list.
            return UserRoles(loginName).Intersect(groupIds).Any();
        }

        // Users whose name, mail or login has a word starting with the text (first page of results).
        public IEnumerable<AzureUser> SearchUsers(string text)
        {
            // Returns one page of at most 50 items, since allPages is false.
            return GetList($"users?$search={Search(text, "displayName", "mail", "userPrincipalName")}&$select={UserFields}&$top=50", false)
                .Select(ToAzureUser).ToList();
        }

        // Groups whose name or mail has a word starting with the text (first page of results).
        public IEnumerable<AzureGroup> SearchGroups(string text)
        {
            return GetList($"groups?$search={Search(text, "displayName", "mail")}&$select=id,displayName&$top=50", false)
                .Select(g => new AzureGroup { Id = Guid.Parse((string)g["id"]), DisplayName = (string)g["displayName"] }).ToList();
        }

        private static string Search(string text, params string[] properties)
        {
            // Double quotes are stripped because each clause is itself quoted. For example, text
            // ab gives "displayName:ab" OR "mail:ab" OR "userPrincipalName:ab", which is then
            // URL-escaped.
            var term = (text ?? string.Empty).Replace("\"", string.Empty).Trim();
            return Uri.EscapeDataString(string.Join(" OR ", properties.Select(p => $"\"{p}:{term}\"")));
        }

        private static AzureUser ToAzureUser(JToken user)
        {
            // A missing accountEnabled counts as enabled, and mail falls back to the first
            // otherMails entry.
            return new AzureUser
            {
                Id = Guid.Parse((string)user["id"]),
                PrincipalName = (string)user["userPrincipalName"],
                DisplayName = (string)user["displayName"],
                Email = (string)user["mail"] ?? (user["otherMails"] as JArray)?.Values<string>().FirstOrDefault(),
                Department = (string)user["department"],
                Enabled = (bool?)user["accountEnabled"] ?? true
            };
        }

        private JObject GetObject(string path)
        {
            try
            {
                return Get(Graph + path, false);
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
                // Only 404 maps to null; other errors, throttling included, propagate.
                return null;
            }
        }

        // The items of a collection, following @odata.nextLink when all pages are wanted; none when the owner does not exist.
        private List<JToken> GetList(string path, bool allPages)
        {
            var items = new List<JToken>();
            var url = Graph + path;
            // A 404 on any page keeps the items already gathered and returns them.
            try
            {
                while (url != null)
                {
                    // The header is decided from the original path, so nextLink pages of a search
                    // keep ConsistencyLevel.
                    var page = Get(url, path.Contains("$search="));
                    items.AddRange(page["value"]);
                    // nextLink is an absolute URL, so it replaces url as it is; when it is absent,
                    // the loop ends.
                    url = allPages ? (string)page["@odata.nextLink"] : null;
                }
            }
            catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.NotFound)
            {
            }

            return items;
        }

        private JObject Get(string url, bool eventual)
        {
            // Each request gets a new client, which is disposed after the call.
            using (var client = _clientFactory.GetWebClient(ADClientFactory.GraphResource))
            {
                if (eventual)
                {
                    client.Headers["ConsistencyLevel"] = "eventual";
                }

                try
                {
                    return JObject.Parse(client.DownloadString(url));
                }
                catch (WebException ex) when ((ex.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Unauthorized)
                {
                    throw new TokenExpiredException("Microsoft Graph refused the token: " + url, ex);
                }
            }
        }
    }
}
