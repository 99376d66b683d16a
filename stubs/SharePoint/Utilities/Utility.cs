// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Newtonsoft.Json;

namespace Microsoft.SharePoint.Client.Utilities
{
    public static class Utility
    {
        private static int counter;

        /// <summary>Writes the mail as one JSON file into the outbox folder (setting SharePointStandInOutbox).
        /// As in SharePoint Online, every recipient must be a user of the tenant, else ExecuteQuery fails.</summary>
        public static void SendEmail(ClientRuntimeContext context, EmailProperties properties)
        {
            Func<IEnumerable<string>, string[]> clean = a => (a ?? new string[0]).Where(r => !string.IsNullOrWhiteSpace(r)).ToArray();
            string[] to = clean(properties.To), cc = clean(properties.CC), bcc = clean(properties.BCC);
            var all = to.Concat(cc).Concat(bcc).ToList();
            if (all.Count == 0 || all.Any(r => context.Tenant.FindUser(r) == null))
            {
                context.AddError(new ServerException("The e-mail message cannot be sent. Make sure the e-mail has a valid recipient."));
                return;
            }
            var folder = SharePointStandIn.OutboxFolder;
            if (string.IsNullOrEmpty(folder))
            {
                context.AddError(new InvalidOperationException("SharePoint stand-in: app setting SharePointStandInOutbox is not set."));
                return;
            }
            var mail = new
            {
                properties.From, To = to, CC = cc, BCC = bcc, properties.Subject, properties.Body,
                AdditionalHeaders = properties.AdditionalHeaders ?? new Dictionary<string, string>(),
                Attachments = (properties.Attachments ?? new System.Net.Mail.Attachment[0]).Select(a => new { a.Name, ContentType = a.ContentType.MediaType, Content = Read(a.ContentStream) }).ToList(),
                SiteUrl = context.Url, SentUtc = DateTime.UtcNow
            };
            // Unlike CSOM, which sends the mail only when ExecuteQuery runs, this stub checks the
            // recipients and writes the file during the call itself, before any ExecuteQuery.
            var dir = SharePointStandIn.Resolve(folder);
            Directory.CreateDirectory(dir);
            var name = string.Format("{0:yyyyMMdd-HHmmss-fffffff}-{1}-{2:D5}.json", mail.SentUtc, System.Diagnostics.Process.GetCurrentProcess().Id, Interlocked.Increment(ref counter));
            System.IO.File.WriteAllText(Path.Combine(dir, name), JsonConvert.SerializeObject(mail, Formatting.Indented));
        }

        private static byte[] Read(Stream stream)
        {
            var copy = new MemoryStream();
            if (stream.CanSeek) stream.Position = 0;
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }
}
