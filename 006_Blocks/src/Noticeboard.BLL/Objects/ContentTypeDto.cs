/*
 * A content type: its id, its name and whether it is active.
 */
namespace Noticeboard.BLL.Objects
{
    public class ContentTypeDto
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public bool IsActive { get; set; }
    }
}
