/*
 * An HTML template by name, with its path and loaded content.
 */
namespace Briretro.BLL.Objects
{
    public class HtmlTemplate
    {
        public string Name { get; set; }
        public string Path { get; set; }
        public string Content { get; set; }
    }
}
