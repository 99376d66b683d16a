/*
 * A principal's id with its display and login names.
 */
namespace Noticeboard.BLL.V3.Models
{
    public class User
    {
        public int Id { get; set; }
        public string DisplayName { get; set; }
        public string LoginName { get; set; }
    }
}
