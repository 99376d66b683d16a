/*
 * This is helper code for the BusinessApp tests. Start brings up the program and the directory
 * server and points the SharePoint tenant at BusinessAppTenant.json, and the caller must later
 * stop the server and reset the tenant. PrincipalId and Instance write rows straight into the
 * database with MeldeviaContainer. Call sends requests to the BusinessApp routes and turns any
 * failure into an exception.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net.Http;
using Briretro.DAL.EF.DAL;
using BusinessApp.Model;
using Meldevia.CloudStandIn;
using Newtonsoft.Json.Linq;

namespace Meldevia.Tests
{
    // BusinessApp test data: principals (every user a test names, named by the login), an app and an instance written
    // straight into the database, the SharePoint tenant file.
    public static class BusinessAppData
    {
        // Starts the program, and the cloud stand-in (Graph, Azure AD) with Data/BusinessAppCloud.json on the port of the
        // setting GraphBaseUrl; the caller stops it.
        public static CloudStandInServer Start()
        {
            TestProgram.Start();
            var cloud = new CloudStandInServer();
            // The port comes from the GraphBaseUrl setting, so the program's Graph and Azure AD
            // calls reach this server.
            cloud.Start(new Uri(ConfigurationManager.AppSettings["GraphBaseUrl"]).Port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "BusinessAppCloud.json"));
            // TenantFile is static and outlives the test, which is why BusinessAppTests.Dispose
            // sets it back to null.
            Microsoft.SharePoint.Client.SharePointStandIn.TenantFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", "BusinessAppTenant.json");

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
                // Eight hex characters of a new GUID keep every app name distinct. The instance
                // title is that name plus " projects", which is how the tests recover the app name
                // by splitting the title on a space.
                var app = db.BA_App.Add(new BA_App { Name = "App" + Guid.NewGuid().ToString("N").Substring(0, 8) });
                var instance = db.BA_Instance.Add(new BA_Instance { App = app, Title = app.Name + " projects", Url = "https://contoso.sharepoint.com/sites/" + app.Name });
                // PrincipalId uses its own context and saves first. A user may already have a
                // BA_Principal row from an earlier test, so Find checks for it before one is
                // added.
                foreach (var id in administrators.Select(a => PrincipalId(a)))
                {
                    if (db.BA_Principal.Find(id) == null)
                    {
                        db.BA_Principal.Add(new BA_Principal { PrincipalId = id });
                    }

                    instance.Administrators.Add(new BA_InstancePrincipal { PrincipalId = id });
                }

                db.SaveChanges();
                // The entity comes back after its context is disposed. Id and Title are set, but
                // navigation properties can't be loaded from it.
                return instance;
            }
        }

        public static JToken Call(HttpMethod method, string path, string user, object body = null)
        {
            // The body is serialized with Json.NET. A plain string becomes a quoted JSON string,
            // as in the site type "Create" calls.
            var response = TestProgram.Send(method, "api/meldevia/BusinessApp/" + path, user, body == null ? null : Newtonsoft.Json.JsonConvert.SerializeObject(body));
            var text = response.Read();
            if (!response.IsSuccessStatusCode)
            {
                // The message is the status code followed by the response text. Tests check it for
                // a "400" prefix or an exception name in the body.
                throw new HttpRequestException((int)response.StatusCode + " " + text);
            }

            // An empty response body becomes null instead of a parse error.
            return string.IsNullOrEmpty(text) ? null : JToken.Parse(text);
        }
    }
}
