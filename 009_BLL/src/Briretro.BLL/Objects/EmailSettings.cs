/*
 * Everything needed to compose one mail: sender, To/CC/BCC address lists, subject, body, extra
 * headers and System.Net.Mail attachments. Attachments starts as an empty list so items can be
 * added at once; the other collections start null.
 */
using System.Collections.Generic;
using System.Net.Mail;

namespace Briretro.BLL.Objects
{
    public class EmailSettings
    {
        public string From { get; set; }
        public IEnumerable<string> To { get; set; }
        public IEnumerable<string> CC { get; set; }
        public IEnumerable<string> BCC { get; set; }
        public string Subject { get; set; }
        public string Body { get; set; }
        public Dictionary<string, string> AdditionalHeaders { get; set; }
        public List<Attachment> Attachments { get; set; } = new List<Attachment>();
    }
}
