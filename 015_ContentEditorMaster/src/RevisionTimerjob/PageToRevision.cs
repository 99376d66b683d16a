/*
 * Holds a page's title, path and date, with the date as both text and DateTime.
 */
using System;
using Microsoft.SharePoint.Client;

namespace RevisionTimerjob
{
    public class PageToRevision
    {
        public string Title { get; set; }
        public string Path { get; set; }
        /// <summary>
        /// Date and DateObj are separate properties, so setting one does not update the other.
        /// </summary>
        public string Date { get; set; }
        public DateTime DateObj { get; set; }
    }
}
