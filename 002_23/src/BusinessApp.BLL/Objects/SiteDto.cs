/*
 * Describes one site: its site type, name, URL, status and creation time, with a SharePoint web id
 * and an Office 365 group id that may be null.
 */
using System;
using BusinessApp.Model;

namespace BusinessApp.BLL.Objects
{
    public class SiteDto
    {
        public int Id { get; set; }
        public int SiteTypeId { get; set; }
        public string Name { get; set; }
        public string Url { get; set; }
        public Guid? SharePointWebId { get; set; }
        public SiteStatus Status { get; set; }
        public Guid? O365GroupId { get; set; }
        public DateTime Created { get; set; }
    }
}
