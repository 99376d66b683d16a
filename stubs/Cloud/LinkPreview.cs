// Stand-in for the embed.ly oEmbed API (GET /1/oembed): fetches the page (127.0.0.1 only) and answers from its <title>/<meta> tags, see stubs/Cloud/README.md
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Meldevia.CloudStandIn
{
    internal static class LinkPreview
    {
        private static readonly Regex MetaTag = new Regex(@"<meta\s[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex Attribute = new Regex(@"([\w:-]+)\s*=\s*(?:""([^""]*)""|'([^']*)')");
        private static readonly Regex Title = new Regex(@"<title[^>]*>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline);

        public static Resp Handle(Req r, string expectedKey)
        {
            // When no expected key is configured, any non-empty key is accepted, whereas Embedly
            // checks the key against an account.
            if (string.IsNullOrEmpty(r["key"]) || (expectedKey != null && r["key"] != expectedKey)) return Error(401, "Unauthorized: invalid key");
            Uri url;
            if (!Uri.TryCreate(r["url"] ?? "", UriKind.Absolute, out url) || (url.Scheme != "http" && url.Scheme != "https"))
            {
                return Error(400, "Invalid URL: " + r["url"]);
            }
            // Only loopback hosts are fetched, unlike Embedly, which fetches public pages.
            if (url.Host != "127.0.0.1" && url.Host != "localhost") return Error(400, "The stand-in only fetches 127.0.0.1 pages, not " + url.Host);
            var req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 10000;
            req.UserAgent = "Mozilla/5.0 (compatible; Embedly stand-in)";
            try
            {
                using (var resp = (HttpWebResponse)req.GetResponse())
                {
                    string provider = url.Scheme + "://" + url.Authority;
                    if ((resp.ContentType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase))
                    {
                        return Resp.Json(200, new JObject { ["type"] = "photo", ["version"] = "1.0", ["url"] = resp.ResponseUri.ToString(), ["provider_name"] = url.Host, ["provider_url"] = provider });
                    }
                    string html;
                    using (var reader = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                    {
                        html = reader.ReadToEnd();
                    }
                    var meta = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (Match tag in MetaTag.Matches(html))
                    {
                        var attrs = Attribute.Matches(tag.Value).Cast<Match>().ToDictionary(a => a.Groups[1].Value.ToLowerInvariant(), a => WebUtility.HtmlDecode(a.Groups[2].Success ? a.Groups[2].Value : a.Groups[3].Value), StringComparer.OrdinalIgnoreCase);
                        string name, content;
                        if ((attrs.TryGetValue("property", out name) || attrs.TryGetValue("name", out name)) && attrs.TryGetValue("content", out content) && !meta.ContainsKey(name))
                        {
                            meta[name] = content;
                        }
                    }
                    Func<string[], string> first = keys => keys.Select(k => meta.ContainsKey(k) ? meta[k] : null).FirstOrDefault(v => !string.IsNullOrWhiteSpace(v));
                    var title = Title.Match(html);
                    string image = first(new[] { "og:image", "twitter:image" });
                    var res = new JObject
                    {
                        ["type"] = "link",
                        ["version"] = "1.0",
                        ["url"] = first(new[] { "og:url" }) ?? resp.ResponseUri.ToString(),
                        ["title"] = first(new[] { "og:title", "twitter:title" }) ?? (title.Success ? WebUtility.HtmlDecode(title.Groups[1].Value.Trim()) : null),
                        ["description"] = first(new[] { "og:description", "description", "twitter:description" }),
                        ["provider_name"] = first(new[] { "og:site_name" }) ?? url.Host,
                        ["provider_url"] = provider,
                        ["author_name"] = first(new[] { "author" })
                    };
                    if (image != null) res["thumbnail_url"] = new Uri(resp.ResponseUri, image).ToString();
                    foreach (var empty in res.Properties().Where(p => (p.Value as JValue)?.Value == null).ToList()) empty.Remove();
                    return Resp.Json(200, res);
                }
            }
            catch (WebException e)
            {
                var status = (e.Response as HttpWebResponse)?.StatusCode;
                return Error(status == HttpStatusCode.NotFound ? 404 : 400, "Could not fetch " + url + ": " + e.Message);
            }
        }

        private static Resp Error(int status, string message)
        {
            return Resp.Json(status, new JObject { ["type"] = "error", ["error_code"] = status, ["error_message"] = message });
        }
    }
}
