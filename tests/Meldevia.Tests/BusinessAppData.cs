using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using Briretro.BLL.IoC;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using BusinessApp.Model;
using Meldevia.CloudStandIn;
using Newtonsoft.Json.Linq;
using Unity;

namespace Meldevia.Tests
{
    // BusinessApp test data: principals, an app and an instance written straight into the database, the SharePoint tenant file.
    public static class BusinessAppData
    {
        // Starts the program, and the cloud stand-in (Graph, Azure AD) with Data/BusinessAppCloud.json on the port of the
        // setting GraphBaseUrl; the caller stops it.
        public static CloudStandInServer Start()
        {
            TestProgram.Start();
            Microsoft.SharePoint.Client.SharePointStandIn.TenantFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "BusinessAppTenant.json");

            // Until the principal and AD managers (issue 5) are in the program: the same Principal table, read directly.
            if (!Ioc.Container.IsRegistered<IPrincipalManager>())
            {
                Ioc.Container.RegisterType<IPrincipalManager, TablePrincipals>();
            }

            if (!Ioc.Container.IsRegistered<IADManager>())
            {
                Ioc.Container.RegisterType<IADManager, TableGroups>();
            }

            var cloud = new CloudStandInServer();
            cloud.Start(new Uri(ConfigurationManager.AppSettings["GraphBaseUrl"]).Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "BusinessAppCloud.json"));
            return cloud;
        }

        public static int PrincipalId(string loginName, PrincipalType type = PrincipalType.User, Guid? groupId = null, params int[] members)
        {
            using (var db = new MeldeviaContainer())
            {
                var principal = db.Principal.FirstOrDefault(p => p.LoginName == loginName);
                if (principal == null)
                {
                    principal = db.Principal.Add(new Principal { LoginName = loginName, DisplayName = loginName, Email = loginName, Type = type, GroupId = groupId });
                }

                foreach (var member in members)
                {
                    principal.Members.Add(db.Principal.Find(member));
                }

                db.SaveChanges();
                return principal.PrincipalID;
            }
        }

        // A new app (unique name) with one instance whose administrators are the given users.
        public static BA_Instance Instance(params string[] administrators)
        {
            using (var db = new MeldeviaContainer())
            {
                var app = db.BA_App.Add(new BA_App { Name = "App" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                var instance = db.BA_Instance.Add(new BA_Instance { App = app, Title = app.Name + " projects", Url = "https://contoso.sharepoint.com/sites/" + app.Name });
                foreach (var id in administrators.Select(a => PrincipalId(a)))
                {
                    if (db.BA_Principal.Find(id) == null)
                    {
                        db.BA_Principal.Add(new BA_Principal { PrincipalId = id });
                    }

                    instance.Administrators.Add(new BA_InstancePrincipal { PrincipalId = id });
                }

                db.SaveChanges();
                return instance;
            }
        }

        public static JToken Call(HttpMethod method, string path, string user, object body = null)
        {
            var response = TestProgram.Send(method, "api/meldevia/BusinessApp/" + path, user, body == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(body));
            var text = response.Read();
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException((int)response.StatusCode + " " + text);
            }

            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }

        // Azure AD groups as the principal table maps them (group principal with GroupId, its members).
        private class TableGroups : IADManager
        {
            public IEnumerable<AzureGroup> GetGroupUsers(IEnumerable<Guid> groupIds)
            {
                var ids = groupIds.Select(id => (Guid?)id).ToList();
                using (var db = new MeldeviaContainer())
                {
                    return db.Principal.Where(p => ids.Contains(p.GroupId)).ToList().Select(p => new AzureGroup
                    {
                        Id = p.GroupId.Value, Users = p.Members.Select(m => new AzureUser { PrincipalName = m.LoginName, Enabled = true }).ToList()
                    }).ToList();
                }
            }
        }

        // The Principal table as the principal manager would give it (only what BusinessApp calls).
        private class TablePrincipals : IPrincipalManager
        {
            private readonly IUserInfo _userInfo;

            public TablePrincipals(IUserInfo userInfo)
            {
                _userInfo = userInfo;
            }

            public int DefaultPrincipalId => 1;

            public PrincipalDto GetCurrentPrincipal() => string.IsNullOrEmpty(_userInfo.LoginName) ? null : EnsurePrincipal(_userInfo.LoginName);

            public PrincipalDto EnsurePrincipal(string loginName) => GetPrincipalById(PrincipalId(loginName));

            public PrincipalDto EnsurePrincipal(PrincipalDto principal) => principal.PrincipalID > 0 ? GetPrincipalById(principal.PrincipalID) : EnsurePrincipal(principal.LoginName);

            public IEnumerable<PrincipalDto> EnsurePrincipals(IEnumerable<PrincipalDto> principals) => principals.Select(EnsurePrincipal).ToList();

            public PrincipalDto GetPrincipalById(int id)
            {
                using (var db = new MeldeviaContainer())
                {
                    var principal = db.Principal.Find(id);
                    return principal == null ? null : new PrincipalDto(principal);
                }
            }

            public IEnumerable<PrincipalDto> GetUserGroups(int principalId)
            {
                using (var db = new MeldeviaContainer())
                {
                    return db.Principal.Where(p => p.Members.Any(m => m.PrincipalID == principalId)).ToList().Select(p => new PrincipalDto(p)).ToList();
                }
            }

            public string DefaultPrincipalLoginName => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> GetGroupPrincipals(Guid groupId) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> SearchPrincipals(string searchTerm, bool includeMeldeviaGroups = false, bool includeExternals = true, bool includeInternals = true) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> SearchUsers(string searchTerm, bool includeExternals = true, bool includeInternals = true) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> SearchGroups(string searchTerm, bool includeMeldeviaGroups = false) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> GetAuthors(string loginName = "") => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> GetPrincipalByIds(IEnumerable<int> principalIds) => throw new NotSupportedException();
            public void MapGroupPrincipals(MeldeviaContainer db, int groupPrincipalId, IEnumerable<int> memberPrincipalIds) => throw new NotSupportedException();
            public void MapGroupPrincipals(int groupPrincipalId, IEnumerable<int> memberPrincipalIds) => throw new NotSupportedException();
            public PrincipalDto SavePrincipal(PrincipalDto principal) => throw new NotSupportedException();
            public void DeletePrincipal(int principalId) => throw new NotSupportedException();
            public IEnumerable<PrincipalDto> GetUserMeldeviaGroups(string loginName) => throw new NotSupportedException();
            public bool UserIsInMeldeviaGroups(string loginName, IEnumerable<Guid> lookupGroupIds) => throw new NotSupportedException();
            public bool ForgetUser(string loginName) => throw new NotSupportedException();
            public bool SingleAdGroupSync(Guid groupId) => throw new NotSupportedException();
        }
    }
}
