/*
 * Carries an instance's id, title, URL and archived flag, with its app's id and name.
 */
namespace BusinessApp.BLL.Objects
{
    public class InstanceDto
    {
        public int Id { get; set; }
        public int AppId { get; set; }
        public string AppName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
        public bool IsArchived { get; set; }
    }
}
