// Stand-in for Microsoft SharePoint Online CSOM (Microsoft.SharePoint.Client): in-memory tenant, see stubs/SharePoint/README.md
using System.Collections.Generic;

namespace Microsoft.SharePoint.Client.Utilities
{
    public class EmailProperties
    {
        public Dictionary<string, string> AdditionalHeaders { get; set; }

        /// <summary>Not in SharePoint's EmailProperties: the stand-in keeps the attachments Meldevia's mails carry.</summary>
        public IEnumerable<System.Net.Mail.Attachment> Attachments { get; set; }
        public IEnumerable<string> BCC { get; set; }
        public string Body { get; set; }
        public IEnumerable<string> CC { get; set; }
        public string From { get; set; }
        public string Subject { get; set; }
        public IEnumerable<string> To { get; set; }
    }
}
