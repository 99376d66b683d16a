// Stand-in for the Azure AD sign-in service (token endpoint v1/v2, OpenID metadata): any credentials pass, see stubs/Cloud/README.md
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldevia.CloudStandIn
{
    internal class AzureAdRoutes
    {
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("Meldevia.CloudStandIn token key");
        private readonly CloudData _d;

        public AzureAdRoutes(CloudData data) => _d = data;

        /// <summary>The claims of the bearer token of the request (one this stand-in issued, unexpired), or a 401.</summary>
        public JObject RequireToken(Req r)
        {
            string auth = r.Headers["Authorization"] ?? "";
            if (!auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) || auth.Length <= 7)
            {
                throw HttpError.Graph(401, "InvalidAuthenticationToken", "Access token is empty.");
            }
            // Only the signature and exp are checked: any audience, tenant or scope passes and nbf
            // is ignored, whereas the real protected APIs also reject a token issued for another
            // audience.
            var claims = Read(auth.Substring(7).Trim(), true);
            if (claims == null)
            {
                throw HttpError.Graph(401, "InvalidAuthenticationToken", "Access token validation failure. Invalid audience or signature.");
            }
            if ((long)claims["exp"] < Now())
            {
                throw HttpError.Graph(401, "InvalidAuthenticationToken", "Lifetime validation failed, the token is expired.");
            }
            return claims;
        }

        /// <summary>Routes under /{tenant}/...; null when the path is none of them.</summary>
        public Resp Handle(Req r)
        {
            string tenant = r.At(0), a = r.At(1), b = r.At(2);
            if (tenant == null || a == null) return null;
            bool v2 = a == "v2.0" || b == "v2.0";
            var rest = r.Seg.Skip(1).Where(s => s != "v2.0").ToArray();
            if (rest.Length == 2 && rest[0] == "oauth2" && rest[1] == "token")
            {
                return r.Method == "POST" ? Token(r, TenantId(tenant), v2) : Error(405, "invalid_request", "AADSTS900561: The endpoint only accepts POST requests.");
            }
            if (rest.Length == 2 && rest[0] == ".well-known" && rest[1] == "openid-configuration")
            {
                string tid = tenant == "common" || tenant == "organizations" ? "{tenantid}" : TenantId(tenant);
                string root = r.Base + "/" + tid;
                return Resp.Json(200, new JObject
                {
                    ["issuer"] = v2 ? root + "/v2.0" : "https://sts.windows.net/" + tid + "/",
                    ["authorization_endpoint"] = root + "/oauth2" + (v2 ? "/v2.0" : "") + "/authorize",
                    ["token_endpoint"] = root + "/oauth2" + (v2 ? "/v2.0" : "") + "/token",
                    ["jwks_uri"] = r.Base + "/common/discovery/keys",
                    ["response_types_supported"] = new JArray("code", "id_token", "code id_token", "token id_token", "token"),
                    ["subject_types_supported"] = new JArray("pairwise"),
                    ["id_token_signing_alg_values_supported"] = new JArray("HS256"),
                    ["tenant_region_scope"] = "EU",
                    ["cloud_instance_name"] = "127.0.0.1"
                });
            }
            return null;
        }

        private static Resp Error(int status, string error, string description)
        {
            return Resp.Json(status, new JObject { ["error"] = error, ["error_description"] = description, ["error_codes"] = new JArray(int.Parse(description.Substring(6, description.IndexOf(':') - 6))), ["timestamp"] = DateTime.UtcNow.ToString("u") });
        }

        /// <summary>Tenant id for common, the tenant id itself or one of its domains; any name when the data lists no domains.</summary>
        private string TenantId(string tenant)
        {
            // With no domains in the data, any tenant name is accepted, where Azure AD answers an
            // unknown tenant with AADSTS90002.
            bool known = tenant == "common" || tenant == "organizations" || CloudData.Same(_d.TenantId, tenant)
                || _d.Domains.Count == 0 || _d.Domains.Any(x => string.Equals(x, tenant, StringComparison.OrdinalIgnoreCase));
            if (!known)
            {
                throw new HttpError(Error(400, "invalid_tenant", "AADSTS90002: Tenant '" + tenant + "' not found. Check to make sure you have the correct tenant ID and are signing into the correct cloud."));
            }
            return _d.TenantId;
        }

        private Resp Token(Req r, string tid, bool v2)
        {
            var f = Req.ParseForm(r.Text);
            Func<string, string> F = k => { string v; return f.TryGetValue(k, out v) && v.Length > 0 ? v : null; };
            string grant = F("grant_type");
            if (grant == null)
            {
                return Error(400, "invalid_request", "AADSTS900144: The request body must contain the following parameter: 'grant_type'.");
            }
            if (F("client_id") == null)
            {
                return Error(400, "invalid_request", "AADSTS900144: The request body must contain the following parameter: 'client_id'.");
            }
            string resource = v2 ? (F("scope") ?? "").Split(' ').Select(s => s.Replace("/.default", "")).FirstOrDefault(s => s.Length > 0 && s != "openid" && s != "offline_access" && s != "profile") : F("resource");
            if (v2 && resource == null)
            {
                return Error(400, "invalid_scope", "AADSTS70011: The provided request must include a 'scope' input parameter.");
            }
            var claims = new JObject { ["aud"] = resource ?? "00000002-0000-0000-c000-000000000000", ["tid"] = tid, ["appid"] = F("client_id") };
            string upn = null;
            switch (grant)
            {
                case "client_credentials":
                    // The secret or assertion is only checked for presence, never verified, unlike
                    // Azure AD, which rejects a wrong secret.
                    if (F("client_secret") == null && F("client_assertion") == null)
                    {
                        return Error(401, "invalid_client", "AADSTS7000216: 'client_assertion', 'client_secret' or 'request' is required for the 'client_credentials' grant type.");
                    }
                    break;
                case "password":
                    // The password is not checked and the user need not exist; an unknown name
                    // still gets a token, with null oid and name.
                    if (F("username") == null || F("password") == null)
                    {
                        return Error(400, "invalid_request", "AADSTS900144: The request body must contain the following parameter: 'username' and 'password'.");
                    }
                    upn = F("username");
                    break;
                case "urn:ietf:params:oauth:grant-type:jwt-bearer":
                    // on-behalf-of: the user of the assertion (any JWT) carries over
                    if (F("assertion") == null)
                    {
                        return Error(400, "invalid_request", "AADSTS900144: The request body must contain the following parameter: 'assertion'.");
                    }
                    // The assertion's signature, lifetime and audience are not checked, whereas
                    // Azure AD only accepts an assertion it can validate.
                    var inner = Read(F("assertion"), false);
                    upn = (string)inner?["upn"] ?? (string)inner?["preferred_username"] ?? (string)inner?["unique_name"];
                    break;
                default:
                    return Error(400, "unsupported_grant_type", "AADSTS70003: The app requested an unsupported grant type '" + grant + "'.");
            }
            var user = upn == null ? null : _d.User(upn);
            if (upn != null)
            {
                claims["upn"] = upn;
                claims["unique_name"] = upn;
                claims["oid"] = user?["id"];
                claims["name"] = user?["displayName"];
            }
            long now = Now();
            claims["iss"] = "https://sts.windows.net/" + tid + "/";
            claims["iat"] = now;
            claims["nbf"] = now;
            claims["exp"] = now + 3600;
            var res = new JObject { ["token_type"] = "Bearer", ["expires_in"] = 3600, ["ext_expires_in"] = 3600 };
            if (v2) res["scope"] = F("scope");
            else
            {
                res["expires_on"] = now + 3600;
                res["not_before"] = now;
                res["resource"] = claims["aud"];
            }
            res["access_token"] = Write(claims);
            return Resp.Json(200, res);
        }

        private static long Now() => (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;

        private static string B64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        private static string Sign(string text)
        {
            using (var h = new HMACSHA256(Key))
            {
                return B64(h.ComputeHash(Encoding.UTF8.GetBytes(text)));
            }
        }

        /// <summary>A JWT signed (HS256) with the stand-in's own key.</summary>
        private static string Write(JObject claims)
        {
            // Tokens are signed HS256 with one fixed shared key, whereas Azure AD signs its access
            // tokens with RS256 keys it publishes at the jwks_uri.
            string body = B64(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"HS256\"}")) + "." + B64(Encoding.UTF8.GetBytes(claims.ToString(Formatting.None)));
            return body + "." + Sign(body);
        }

        /// <summary>The claims of a JWT; null when malformed, or (when checked) not signed by this stand-in.</summary>
        private static JObject Read(string jwt, bool checkSignature)
        {
            var p = jwt.Split('.');
            if (p.Length != 3 || (checkSignature && Sign(p[0] + "." + p[1]) != p[2])) return null;
            try
            {
                string s = p[1].Replace('-', '+').Replace('_', '/');
                return JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='))));
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
