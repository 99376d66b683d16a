using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // A term of the term store on an item, with its labels as JSON.
    public class NB_ItemTag
    {
        /// <summary>
        /// Keyed by item and term, so a term is on an item at most once.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ItemID { get; set; }
        [Key, Column(Order = 1)]
        public Guid TermId { get; set; }
        public Guid TermSetId { get; set; }
        public string Labels { get; set; }
    }
}
