/*
 * A noticeboard item keyed by ItemID. Items reach channels through NB_Channel_Item rows, and
 * reads, tags and translations refer back to it by ItemID.
 */
using System;
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    // A noticeboard item; its dates are UTC.
    public class NB_Item
    {
        [Key]
        public int ItemID { get; set; }
        public string Heading { get; set; }
        public string Summary { get; set; }
        public string Content { get; set; }
        public DateTime Startdate { get; set; }
        public DateTime Enddate { get; set; }
        public DateTime Created { get; set; }
        public DateTime Modified { get; set; }
        public string ExtendedProperties { get; set; }
        public string ExternalId { get; set; }
        public int AuthorID { get; set; }
        /// <summary>
        /// Nullable, unlike AuthorID, so an item may have no alternate author id.
        /// </summary>
        public int? AlternateAuthorID { get; set; }
        public int ContentTypeID { get; set; }
    }
}
