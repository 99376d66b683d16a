/*
 * An image's bytes, file extension and hash, with a list of links.
 */
using System.Collections.Generic;

namespace Noticeboard.BLL.V3.Models
{
    public class Image
    {
        public byte[] Content { get; set; }
        public List<string> Links { get; set; }
        public string FileExtension { get; set; }
        public string Hash { get; set; }
    }
}
