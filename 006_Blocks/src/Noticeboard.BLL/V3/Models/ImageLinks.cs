/*
 * A list of image link strings carried as one object.
 */
using System.Collections.Generic;

namespace Noticeboard.BLL.V3.Models
{
    public class ImageLinks
    {
        public List<string> Links { get; set; }
    }
}
