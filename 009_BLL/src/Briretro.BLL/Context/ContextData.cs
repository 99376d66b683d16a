/*
 * Each member fetches HttpContext.Current anew through GetHttpContext, so it sees the request
 * current on the calling thread. SetHttpContext changes that for all of them. Without a web
 * request, getters give null or an empty collection and setters do nothing, instead of throwing.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.SessionState;

namespace Briretro.BLL.Context
{
    // The request being served (HttpContext.Current): its query string, URL, cookies, session and items.
    public class ContextData : IContextData
    {
        /// <summary>
        /// Off the web this is an empty collection, so callers can index it without a null check.
        /// </summary>
        public NameValueCollection QueryString => GetHttpContext()?.Request.QueryString ?? new NameValueCollection();

        public bool IsWebContext => GetHttpContext() != null;

        public Uri Url => GetHttpContext()?.Request.Url;

        public string AppRelativeCurrentExecutionFilePath => GetHttpContext()?.Request.AppRelativeCurrentExecutionFilePath;

        /// <summary>
        /// ASP.NET accepts this only before session state is acquired for the request; a later set
        /// throws.
        /// </summary>
        public SessionStateBehavior SessionStateBehavior
        {
            set { GetHttpContext()?.SetSessionStateBehavior(value); }
        }

        public HttpContext GetHttpContext()
        {
            return HttpContext.Current;
        }

        public void SetHttpContext(HttpContext context)
        {
            HttpContext.Current = context;
        }

        public IContextCookie GetCookie(string key)
        {
            var cookie = GetHttpContext()?.Request.Cookies[key];
            // Only the name and value are copied into the private Cookie.
            return cookie == null ? null : new Cookie(cookie.Name, cookie.Value);
        }

        public void SetSessionCookie(string key, string value)
        {
            // Without Expires, the browser keeps the cookie only until it closes. Secure sends it
            // only over HTTPS.
            GetHttpContext()?.Response.Cookies.Set(new HttpCookie(key, value) { HttpOnly = true, Secure = true });
        }

        public void SetPersistantCookie(string key, string value, DateTime expires)
        {
            GetHttpContext()?.Response.Cookies.Set(new HttpCookie(key, value) { HttpOnly = true, Secure = true, Expires = expires });
        }

        public string GetSessionId()
        {
            // Null when the request has no session state.
            return GetHttpContext()?.Session?.SessionID;
        }

        public void AddContextItem(object key, object value)
        {
            var context = GetHttpContext();
            if (context != null)
            {
                context.Items[key] = value;
            }
        }

        public object GetContextItem(object key)
        {
            // Null for a missing key.
            return GetHttpContext()?.Items[key];
        }

        private class Cookie : IContextCookie
        {
            public Cookie(string name, string value)
            {
                Name = name;
                Value = value;
            }

            public string Name { get; }
            public string Value { get; }
        }
    }
}
