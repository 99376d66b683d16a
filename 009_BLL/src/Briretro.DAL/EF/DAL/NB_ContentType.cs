/*
 * A kind of noticeboard item, referenced by NB_Item.ContentTypeID, with extended properties and an
 * Active flag.
 */
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    public class NB_ContentType
    {
        [Key]
        public int ContentTypeID { get; set; }
        public string Name { get; set; }
        public string ExtendedProperties { get; set; }
        public bool Active { get; set; }
    }
}
