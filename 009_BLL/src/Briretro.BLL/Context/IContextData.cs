/*
 * Abstraction over the web request context. It exposes the query string, URL, cookies, session id
 * and per-request items, so callers can check IsWebContext instead of touching HttpContext
 * directly.
 */
using System;
using System.Collections.Specialized;
using System.Web;
using System.Web.SessionState;

namespace Briretro.BLL.Context
{
    public interface IContextCookie
    {
        string Name { get; }
        string Value { get; }
    }

    public interface IContextData
    {
        NameValueCollection QueryString { get; }
        bool IsWebContext { get; }
        HttpContext GetHttpContext();
        void SetHttpContext(HttpContext context);
        IContextCookie GetCookie(string key);
        void SetSessionCookie(string key, string value);
        void SetPersistantCookie(string key, string value, DateTime expires);
        string GetSessionId();
        Uri Url { get; }
        string AppRelativeCurrentExecutionFilePath { get; }
        /// <summary>
        /// Write-only: callers can set the session behaviour but cannot read it back.
        /// </summary>
        SessionStateBehavior SessionStateBehavior { set; }
        void AddContextItem(object key, object value);
        object GetContextItem(object key);
    }
}
