// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Configuration;
using System.IO;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Client
{
    /// <summary>Control of the stand-in: which tenant file is loaded and where mails go (not part of the real CSOM).</summary>
    public static class SharePointStandIn
    {
        internal static readonly object Sync = new object();
        private static string tenantFile, outboxFolder;
        private static TenantData data;

        /// <summary>Path of the tenant JSON; defaults to app setting SharePointStandInTenantFile. Setting it reloads the tenant.</summary>
        public static string TenantFile
        {
            get { return tenantFile ?? ConfigurationManager.AppSettings["SharePointStandInTenantFile"]; }
            set { lock (Sync) { tenantFile = value; data = null; } }
        }

        /// <summary>Folder that receives one JSON file per mail; defaults to app setting SharePointStandInOutbox.</summary>
        public static string OutboxFolder { get => outboxFolder ?? ConfigurationManager.AppSettings["SharePointStandInOutbox"]; set => outboxFolder = value; }

        /// <summary>Drops the in-memory tenant (and every change made to it); the next context reads the file again.</summary>
        public static void Reload()
        {
            lock (Sync) data = null;
        }

        internal static TenantData Data
        {
            get
            {
                lock (Sync)
                {
                    return data ?? (data = Load());
                }
            }
        }

        internal static string Resolve(string path) => Path.IsPathRooted(path) ? path : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);

        private static TenantData Load()
        {
            var file = TenantFile;
            if (string.IsNullOrEmpty(file)) throw new InvalidOperationException("SharePoint stand-in: app setting SharePointStandInTenantFile is not set.");
            var settings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };
            var t = JsonConvert.DeserializeObject<TenantData>(System.IO.File.ReadAllText(Resolve(file)), settings) ?? new TenantData();
            t.Prepare();
            return t;
        }
    }
}
