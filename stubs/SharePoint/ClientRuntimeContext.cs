// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;

namespace Microsoft.SharePoint.Client
{
    /// <summary>A connection to one web of the tenant. Writes apply at once until the batch meets an error; ExecuteQuery raises the errors the batch met.</summary>
    public class ClientRuntimeContext : IDisposable
    {
        private readonly List<Exception> pending = new List<Exception>();
        internal readonly TenantData Tenant;
        internal readonly SiteData SiteData;
        internal readonly WebData WebData;

        public ClientRuntimeContext(string webFullUrl)
        {
            Url = webFullUrl;
            Tenant = SharePointStandIn.Data;
            lock (SharePointStandIn.Sync)
            {
                SiteData = Tenant.Sites.Where(s => Util.IsUnder(webFullUrl, s.Url)).OrderByDescending(s => s.Url.Length).FirstOrDefault();
                WebData = SiteData?.Webs.Where(w => Util.IsUnder(webFullUrl, w.Url)).OrderByDescending(w => w.Url.Length).First();
            }
            if (SiteData == null)
            {
                AddError(new WebException("The remote server returned an error: (404) Not Found.", WebExceptionStatus.ProtocolError));
            }
        }

        public string Url { get; private set; }

        /// <summary>The user the context acts as (NetworkCredential.UserName = login or e-mail); none means the app (app-only).</summary>
        public ICredentials Credentials { get; set; }

        internal PrincipalData CurrentPrincipal
        {
            get
            {
                Uri uri;
                Uri.TryCreate(Url, UriKind.Absolute, out uri);
                var login = Credentials?.GetCredential(uri, "Basic")?.UserName;
                if (string.IsNullOrEmpty(login)) return TenantData.App;
                var user = Tenant.FindUser(login);
                if (user == null) AddError(new WebException("The remote server returned an error: (401) Unauthorized.", WebExceptionStatus.ProtocolError));
                return user ?? new PrincipalData { Id = -1, LoginName = login, Title = login };
            }
        }

        public void Load<T>(T clientObject, params Expression<Func<T, object>>[] retrievals) where T : ClientObject
        {
            if (clientObject == null) throw new ArgumentNullException("clientObject");
        }

        public virtual void ExecuteQuery()
        {
            Exception first;
            lock (pending)
            {
                if (pending.Count == 0) return;
                first = pending[0];
                pending.Clear();
            }
            throw first;
        }

        public T CastTo<T>(ClientObject obj) where T : ClientObject
        {
            return ClientObject.Create<T>(this, obj.Raw, obj.Error);
        }

        internal void AddError(Exception e)
        {
            lock (pending) pending.Add(e);
        }

        /// <summary>The batch met an error: as in SharePoint, the operations after it are not applied.</summary>
        internal bool Stopped
        {
            get { lock (pending) return pending.Count > 0; }
        }

        public void Dispose() { }
    }
}
