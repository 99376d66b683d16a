/*
 * Builds an iCalendar attachment from raw text and mails it, with an HTML body, to a single
 * recipient.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Text;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    // Sends the invitation through IEmailSender: the HTML body with "<siteName>.ics" (text/calendar) attached.
    public class CalendarManager : ICalendarManager
    {
        private readonly IEmailSender _emailSender;

        public CalendarManager(IEmailSender emailSender)
        {
            _emailSender = emailSender;
        }

        public Attachment GetCalendarAttachments(string siteName, string icsContent)
        {
            // Null content gives an empty file. The stream is left open so the Attachment can read
            // it when the mail is sent.
            var stream = new MemoryStream(Encoding.UTF8.GetBytes(icsContent ?? string.Empty));
            // A null site name falls back to invitation.ics.
            return new Attachment(stream, (siteName ?? "invitation") + ".ics", "text/calendar");
        }

        public void SendCalendarRequest(string toEmail, string subject, string htmlBody, string siteName, string icsContent)
        {
            // The list holds only the one recipient; a null toEmail is still added as it is.
            var settings = new EmailSettings { To = new List<string> { toEmail }, Subject = subject, Body = htmlBody };
            settings.Attachments.Add(GetCalendarAttachments(siteName, icsContent));
            _emailSender.SendEmail(settings);
        }
    }
}
