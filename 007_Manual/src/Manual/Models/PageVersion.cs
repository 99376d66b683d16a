/*
 * One saved version of a page: its id, version label and creation time, set at construction.
 */
using System;

namespace Manual.Models
{
    public class PageVersion
    {
        public PageVersion(int id, string versionLabel, DateTime created)
        {
            Id = id;
            VersionLabel = versionLabel;
            Created = created;
        }

        public int Id { get; set; }
        public string VersionLabel { get; set; }
        public DateTime Created { get; set; }
    }
}
