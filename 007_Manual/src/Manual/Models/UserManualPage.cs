using System;

namespace Manual.Models
{
    // One required reader who has not read a page: a line of the compliance CSV.
    public class UserManualPage
    {
        public string PageId { get; set; }
        public string Title { get; set; }
        public string Path { get; set; }
        public string PageVersion { get; set; }
        public DateTime? ModifiedDate { get; set; }
        public string ModifiedDateString { get; set; }
        public string UserName { get; set; }
        public string UserId { get; set; }
        public string BasedOnGroupName { get; set; }
    }
}
