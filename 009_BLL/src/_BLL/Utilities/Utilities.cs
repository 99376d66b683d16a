using System;
using System.Configuration;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Hosting;
using Briretro.BLL.Managers;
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

            return typeof(T) == typeof(Guid) ? (T)(object)Guid.Parse(value.ToString()) : (T)Convert.ChangeType(value, typeof(T));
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
            var authority = ConfigurationManager.AppSettings["AzureAdBaseUrl"] ?? "https://login.microsoftonline.com";
            using (var client = new WebClient())
            {
                var issuer = (string)JObject.Parse(client.DownloadString($"{authority.TrimEnd('/')}/{tenantName}/.well-known/openid-configuration"))["issuer"];
                return Guid.Parse(Regex.Match(issuer, "[0-9a-fA-F]{8}-([0-9a-fA-F]{4}-){3}[0-9a-fA-F]{12}").Value);
            }
        }

        // A name as a part of a SharePoint URL or mail nickname: letters without accents, digits, - and _ ("Ærø Team-1" -> "AeroeTeam-1").
        public static string MakeValidSharePointUrlPart(string name)
        {
            var text = (name ?? string.Empty).Replace("Æ", "Ae").Replace("æ", "ae").Replace("Ø", "Oe").Replace("ø", "oe").Replace("ß", "ss").Normalize(NormalizationForm.FormD);
            return new string(text.Where(c => (c < 128 && char.IsLetterOrDigit(c)) || c == '-' || c == '_').ToArray());
        }

        public static void QueueBackgroundWorkItem(Action<CancellationToken> workItem)
        {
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
