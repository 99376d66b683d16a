/*
 * A like and the user who gave it.
 */
namespace Noticeboard.BLL.V3.Models
{
    public class Like
    {
        public int Id { get; set; }
        public User Author { get; set; }
    }
}
