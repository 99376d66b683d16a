using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using Briretro.BLL.Extensions.SharePoint;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Microsoft.SharePoint.Client;
using Newtonsoft.Json.Linq;

namespace Briretro.BLL.Utilities
{
    public static class Utilities
    {
        // A database value, or the default when it is DBNull or null.
        public static T IsNull<T>(this object value, T defaultValue)
        {
            if (value == null || value is DBNull)
            {
                return defaultValue;
            }

            if (value is T typed)
            {
                return typed;
            }

            // Guid needs Parse, since Convert.ChangeType cannot make one; "1" as int -> 1. Input
            // that does not convert throws.
            return typeof(T) == typeof(Guid) ? (T)(object)Guid.Parse(value.ToString()) : (T)Convert.ChangeType(value, typeof(T));
        }

        // The rows of a data reader (read until its end), each projected.
        public static IEnumerable<T> Select<T>(this IDataReader reader, Func<IDataRecord, T> projection)
        {
            // Lazy: rows are read only while the result is enumerated, and the reader can be
            // enumerated once.
            while (reader.Read())
            {
                yield return projection(reader);
            }
        }

        // Guests (#ext# logins) are external; so is a login outside the domains in the setting "InternalDomains", when set.
        public static bool IsExternal(string loginName, IAppSettingsManager appSettingsManager, IFeatureToggleManager featureToggleManager)
        {
            if (string.IsNullOrEmpty(loginName))
            {
                return false;
            }

            if (loginName.IndexOf("#ext#", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }

            var internalDomains = appSettingsManager.GetAppSetting("InternalDomains");
            return !string.IsNullOrWhiteSpace(internalDomains)
                && !internalDomains.Split(',').Any(d => loginName.EndsWith("@" + d.Trim(), StringComparison.OrdinalIgnoreCase));
        }

        // The Azure AD tenant id of a tenant name, read from its OpenID configuration.
        public static Guid GetTenantID(string tenantName)
        {
            // Read from the config file directly, not through IAppSettingsManager.
            var authority = ConfigurationManager.AppSettings["AzureAdBaseUrl"] ?? "https://login.microsoftonline.com";
            using (var client = new WebClient())
            {
                var issuer = (string)JObject.Parse(client.DownloadString($"{authority.TrimEnd('/')}/{tenantName}/.well-known/openid-configuration"))["issuer"];
                // The first GUID in the issuer is taken as the tenant id; an issuer without one
                // makes Guid.Parse throw.
                return Guid.Parse(Regex.Match(issuer, "[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}").Value);
            }
        }

        // The site user with this id (the lookup id of a people field) as a Meldevia user; the picture through the profile image proxy.
        public static MeldeviaUser GetWizdomuser(int lookupId, ClientContext ctx, ProfilePictureManager profilePictureManager)
        {
            var user = ctx.Web.GetUserById(lookupId);
            // Only these three fields are loaded; other user properties are not available here.
            ctx.Load(user, u => u.LoginName, u => u.Title, u => u.Email);
            ctx.ExecuteQueryRetry();
            return new MeldeviaUser
            {
                AccountName = user.LoginName,
                Name = user.Title,
                Email = user.Email,
                PictureURL = profilePictureManager.GetProxyUrl(user.LoginName, ctx.Url)
            };
        }

        // A name as a part of a SharePoint URL or mail nickname: letters without accents, digits, - and _ ("Ærø Team-1" -> "AeroeTeam-1").
        public static string MakeValidSharePointUrlPart(string name)
        {
            // Letters that FormD cannot split are replaced first; FormD then splits "é" into "e"
            // and an accent, which the filter drops.
            var text = (name ?? string.Empty).Replace("Æ", "Ae").Replace("æ", "ae").Replace("Ø", "Oe").Replace("ø", "oe").Replace("ß", "ss").Normalize(NormalizationForm.FormD);
            // char.IsLetterOrDigit alone would keep non-ASCII letters, hence c < 128. A name of
            // only other characters gives an empty string.
            return new string(text.Where(c => (c < 128 && char.IsLetterOrDigit(c)) || c == '-' || c == '_').ToArray());
        }

        public static void QueueBackgroundWorkItem(Action<CancellationToken> workItem)
        {
            // Inside ASP.NET the runtime tracks queued work and signals the token at shutdown;
            // elsewhere the work runs on the thread pool and is never cancelled.
            if (HostingEnvironment.IsHosted)
            {
                HostingEnvironment.QueueBackgroundWorkItem(workItem);
            }
            else
            {
                Task.Run(() => workItem(CancellationToken.None));
            }
        }
    }
}
