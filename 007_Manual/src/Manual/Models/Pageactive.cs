/*
 * Whether a page is marked as not active.
 */
namespace Manual.Models
{
    public class Pageactive
    {
        public bool IsNotActive { get; set; }
    }
}
