/*
 * A department's name and URL; the URL is null when the department is not configured.
 */
namespace Briretro.BLL.SmartWords
{
    public class Department
    {
        public string Name { get; set; }
        public string Url { get; set; }
    }
}
