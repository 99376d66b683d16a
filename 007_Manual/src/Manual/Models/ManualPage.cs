using System.Collections.Generic;

namespace Manual.Models
{
    // A handbook page from search; Properties holds every selected managed property of its row.
    public class ManualPage
    {
        public ManualPage(string title, string path, string uiVersion, string modified, IDictionary<string, object> searchRow)
        {
            Title = title;
            Path = path;
            PageVersion = uiVersion;
            Modified = modified;
            Properties = searchRow;
        }

        public string Title { get; set; }
        public string Path { get; set; }
        public string PageVersion { get; set; }
        public string Modified { get; set; }
        public IDictionary<string, object> Properties { get; set; }
    }
}
