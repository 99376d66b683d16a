using System.Net.Mail;

namespace Briretro.BLL.Managers
{
    // Calendar invitations: an iCalendar (.ics) text sent as a mail attachment.
    public interface ICalendarManager
    {
        Attachment GetCalendarAttachments(string siteName, string icsContent);
        /// <summary>
        /// icsContent is the iCalendar text, sent as an attachment next to the HTML body.
        /// </summary>
        void SendCalendarRequest(string toEmail, string subject, string htmlBody, string siteName, string icsContent);
    }
}
