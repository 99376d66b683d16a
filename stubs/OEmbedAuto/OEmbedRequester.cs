// Stand-in for OEmbedAuto.OEmbedRequester (outside oEmbed library): oEmbed discovery and fetch over HTTP
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using OEmbedAuto.Models;

namespace OEmbedAuto
{
    /// <summary>Finds a page's oEmbed endpoint from its &lt;link rel="alternate" type="...+oembed"&gt; and fetches the embed.</summary>
    public class OEmbedRequester
    {
        private const string JsonType = "application/json+oembed";
        private const string XmlType = "text/xml+oembed";
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        private static readonly Regex LinkTag = new Regex(@"<link\b[^>]*>", RegexOptions.IgnoreCase);
        private static readonly Regex Attribute = new Regex(@"([\w-]+)\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s""'>]+))", RegexOptions.IgnoreCase);

        private static readonly JsonSerializerSettings Lenient = new JsonSerializerSettings
        {
            // providers send e.g. width "100%": skip fields that do not fit the model
            Error = (sender, args) => args.ErrorContext.Handled = true
        };

        /// <summary>Fetches the page and returns its oEmbed endpoint URL (HTML-decoded, absolute), or null.</summary>
        /// <param name="preferJson">true picks the JSON link first, false the XML link first; the other is the fallback.</param>
        public async Task<string> GetEndpointUrl(string url, bool preferJson)
        {
            try
            {
                string html = await Http.GetStringAsync(url).ConfigureAwait(false);
                var links = LinkTag.Matches(html).Cast<Match>().Select(m => Attributes(m.Value)).ToList();
                string[] order = preferJson ? new[] { JsonType, XmlType } : new[] { XmlType, JsonType };
                foreach (string type in order)
                {
                    var link = links.FirstOrDefault(a => type.Equals(Get(a, "type"), StringComparison.OrdinalIgnoreCase) && Get(a, "href") != null);
                    if (link != null)
                    {
                        return new Uri(new Uri(url), WebUtility.HtmlDecode(Get(link, "href"))).AbsoluteUri;
                    }
                }
            }
            catch (Exception)
            {
                // unreachable page, bad URL: no endpoint
            }
            return null;
        }

        /// <summary>Returns the oEmbed for the URL with maxwidth/maxheight added to the endpoint, or null on any failure.</summary>
        /// <param name="endpoint">an endpoint from GetEndpointUrl; discovered from the page when null.</param>
        public async Task<OEmbedResponse> GetEmbed(string url, bool preferJson, int? maxWidth, int? maxHeight, string endpoint = null)
        {
            try
            {
                endpoint = endpoint ?? await GetEndpointUrl(url, preferJson).ConfigureAwait(false);
                if (endpoint == null)
                {
                    return null;
                }
                string request = endpoint;
                if (maxWidth.HasValue)
                {
                    request = AddParameter(request, "maxwidth", maxWidth.Value);
                }
                if (maxHeight.HasValue)
                {
                    request = AddParameter(request, "maxheight", maxHeight.Value);
                }
                string body = (await Http.GetStringAsync(request).ConfigureAwait(false)).Trim();
                JObject data = body.StartsWith("<") ? FromXml(body) : JObject.Parse(body);
                return data.ToObject<OEmbedResponse>(JsonSerializer.Create(Lenient));
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static JObject FromXml(string xml)
        {
            var data = new JObject();
            foreach (XElement element in XDocument.Parse(xml).Root.Elements())
            {
                data[element.Name.LocalName] = element.Value;
            }
            return data;
        }

        private static string AddParameter(string endpoint, string name, int value)
        {
            string cleaned = Regex.Replace(endpoint, @"([?&])" + name + @"=[^&#]*&?", "$1", RegexOptions.IgnoreCase).TrimEnd('&', '?');
            return cleaned + (cleaned.Contains("?") ? "&" : "?") + name + "=" + value;
        }

        private static ILookup<string, string> Attributes(string tag)
        {
            return Attribute.Matches(tag).Cast<Match>().ToLookup(
                m => m.Groups[1].Value.ToLowerInvariant(),
                m => m.Groups[2].Success ? m.Groups[2].Value : m.Groups[3].Success ? m.Groups[3].Value : m.Groups[4].Value);
        }

        private static string Get(ILookup<string, string> attributes, string name)
        {
            return attributes[name].FirstOrDefault();
        }
    }
}
