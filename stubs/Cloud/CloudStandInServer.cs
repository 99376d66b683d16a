// Stand-in for Microsoft cloud services (Graph, Azure AD, Application Insights query), the Meldevia licence portal, embed.ly and Reach: one HTTP server on 127.0.0.1, see stubs/Cloud/README.md
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Meldevia.CloudStandIn
{
    public class CloudStandInServer : IDisposable
    {
        private HttpListener _listener;
        private CloudData _data;
        private GraphRoutes _graph;
        private AzureAdRoutes _aad;

        /// <summary>http://127.0.0.1:port (no trailing slash)</summary>
        public string BaseUrl { get; private set; }

        public void Start(int port, string dataFile)
        {
            _data = CloudData.Load(dataFile);
            _graph = new GraphRoutes(_data);
            _aad = new AzureAdRoutes(_data);
            BaseUrl = "http://127.0.0.1:" + port;
            _listener = new HttpListener();
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            _listener.BeginGetContext(OnContext, _listener);
        }

        public void Stop()
        {
            var listener = _listener;
            _listener = null;
            if (listener != null)
            {
                listener.Stop();
                listener.Close();
            }
        }

        public void Dispose() => Stop();

        private void OnContext(IAsyncResult ar)
        {
            var listener = (HttpListener)ar.AsyncState;
            HttpListenerContext ctx;
            try
            {
                ctx = listener.EndGetContext(ar);
                listener.BeginGetContext(OnContext, listener);
            }
            catch (Exception)
            {
                return; // stopped
            }
            Resp resp;
            try
            {
                resp = Route(new Req(ctx.Request, BaseUrl));
            }
            catch (HttpError e)
            {
                resp = e.Response;
            }
            catch (Exception e)
            {
                // Any unexpected failure on any route, Azure AD ones included, comes back here as
                // a Graph-shaped 500 carrying the exception's type and message, whereas the real
                // Azure AD token endpoint reports errors in error and error_description fields.
                resp = Resp.GraphError(500, "InternalServerError", e.GetType().Name + ": " + e.Message);
            }
            try
            {
                resp.WriteTo(ctx.Response);
            }
            catch (Exception)
            {
                // client went away
            }
        }

        private Resp Route(Req r)
        {
            string first = r.At(0), second = r.At(1);
            // Both v1.0 and beta go to one handler over one data set here, whereas Microsoft Graph
            // serves the two versions separately, and their resources and fields can differ.
            if (first == "v1.0" || first == "beta") return _graph.Handle(r, _aad.RequireToken(r));
            if (first == "subscriptions" || (first == "v1" && second == "apps")) return AppInsightsRoutes.Handle(r, _data, _aad);
            if (first == "1" && second == "oembed" && r.Method == "GET") return LinkPreview.Handle(r, _data.EmbedlyKey);
            if (first == "api" && second == "functions")
            {
                // Licence portal stand-in: no licence is ever issued or renewed.
                return Resp.Json(403, new JObject
                {
                    ["error"] = "LicenceRefused",
                    ["message"] = "The Meldevia licence portal refuses '" + r.Path + "': no licence is issued or renewed."
                });
            }
            if (first == "api" && second == "v1")
            {
                lock (_data)
                {
                    return ReachRoute(r);
                }
            }
            string page;
            if (r.Method == "GET" && _data.Pages.TryGetValue(r.Path, out page)) return new Resp(200, page, "text/html; charset=utf-8");
            var aad = _aad.Handle(r);
            if (aad != null) return aad;
            return Resp.GraphError(404, "NotFound", "No stand-in route for " + r.Method + " " + r.Path);
        }

        private Resp ReachRoute(Req r)
        {
            var reach = _data.Reach;
            string auth = r.Headers["Authorization"] ?? "";
            string key = r.Headers["X-Api-Key"] ?? (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? auth.Substring(7).Trim() : null);
            if (reach == null || string.IsNullOrEmpty(key) || key != (string)reach["apiKey"])
            {
                return Resp.Json(401, new JObject { ["message"] = "Missing or invalid API key." });
            }
            if (r.Method != "GET") return Resp.Json(405, new JObject { ["message"] = "Method not allowed." });
            string rest = string.Join("/", r.Seg.Skip(2));
            JToken result = null;
            if (rest == "subscriptions/current") result = reach["subscription"];
            else if (rest == "subscriptions/current/channels") result = reach["channels"] ?? new JArray();
            else if (rest == "groups") result = reach["groups"] ?? new JArray();
            return result == null ? Resp.Json(404, new JObject { ["message"] = "Not found: " + r.Path }) : Resp.Json(200, result);
        }
    }

    /// <summary>One parsed request: segments of the path, query, headers, body.</summary>
    internal class Req
    {
        private static readonly Regex KeySegment = new Regex(@"^(\w+)\('([^']*)'\)$");
        public readonly string Method, Path, Base, Text;
        public readonly byte[] Body;
        public readonly string[] Seg;
        public readonly Dictionary<string, string> Q;
        public readonly NameValueCollection Headers;

        public Req(HttpListenerRequest r, string baseUrl)
        {
            Method = r.HttpMethod.ToUpperInvariant();
            Base = baseUrl;
            Headers = r.Headers;
            string raw = r.RawUrl;
            int qm = raw.IndexOf('?');
            Path = qm < 0 ? raw : raw.Substring(0, qm);
            Q = ParseForm(qm < 0 ? "" : raw.Substring(qm + 1));
            var segs = new List<string>();
            foreach (var s in Path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString))
            {
                var m = KeySegment.Match(s); // teams('id') -> teams/id
                segs.AddRange(m.Success ? new[] { m.Groups[1].Value, m.Groups[2].Value } : new[] { s });
            }
            Seg = segs.ToArray();
            using (var ms = new MemoryStream())
            {
                if (r.HasEntityBody) r.InputStream.CopyTo(ms);
                Body = ms.ToArray();
            }
            Text = Encoding.UTF8.GetString(Body);
        }

        public string this[string key]
        {
            get { string v; return Q.TryGetValue(key, out v) ? v : null; }
        }

        public string At(int i) => i < Seg.Length ? Seg[i] : null;

        public JObject Json()
        {
            try
            {
                return string.IsNullOrWhiteSpace(Text) ? new JObject() : JObject.Parse(Text);
            }
            catch (JsonException)
            {
                throw new HttpError(Resp.GraphError(400, "BadRequest", "Unable to read JSON request payload."));
            }
        }

        public static Dictionary<string, string> ParseForm(string s)
        {
            var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in s.Split('&').Where(p => p.Length > 0))
            {
                int eq = part.IndexOf('=');
                string k = eq < 0 ? part : part.Substring(0, eq), v = eq < 0 ? "" : part.Substring(eq + 1);
                d[Uri.UnescapeDataString(k.Replace('+', ' '))] = Uri.UnescapeDataString(v.Replace('+', ' '));
            }
            return d;
        }
    }

    /// <summary>A response to write: status, body, content type, extra headers.</summary>
    internal class Resp
    {
        public readonly int Status;
        public readonly string Body, ContentType;
        public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();

        public Resp(int status, string body, string contentType)
        {
            Status = status;
            Body = body;
            ContentType = contentType;
        }

        public static Resp Json(int status, JToken body) => new Resp(status, body.ToString(Formatting.None), "application/json; charset=utf-8");

        public static Resp Empty(int status) => new Resp(status, null, null);

        public static Resp GraphError(int status, string code, string message)
        {
            return Json(status, new JObject { ["error"] = new JObject { ["code"] = code, ["message"] = message, ["innerError"] = new JObject { ["request-id"] = Guid.NewGuid().ToString(), ["date"] = DateTime.UtcNow.ToString("s") } } });
        }

        public Resp With(string header, string value)
        {
            Headers[header] = value;
            return this;
        }

        public void WriteTo(HttpListenerResponse r)
        {
            r.StatusCode = Status;
            foreach (var h in Headers) r.AddHeader(h.Key, h.Value);
            var bytes = Body == null ? new byte[0] : Encoding.UTF8.GetBytes(Body);
            if (ContentType != null) r.ContentType = ContentType;
            r.ContentLength64 = bytes.Length;
            r.OutputStream.Write(bytes, 0, bytes.Length);
            r.OutputStream.Close();
        }
    }

    /// <summary>Thrown by a route to answer with an error response.</summary>
    internal class HttpError : Exception
    {
        public readonly Resp Response;

        public HttpError(Resp response) : base("HTTP " + response.Status) => Response = response;

        public static HttpError Graph(int status, string code, string message) => new HttpError(Resp.GraphError(status, code, message));
    }
}
