/*
 * A tag's name in one language, given as a number.
 */
namespace Noticeboard.BLL.V3.Models
{
    public class TagLabel
    {
        public int Language { get; set; }
        public string Value { get; set; }
        public bool IsDefaultForLanguage { get; set; }
    }
}
