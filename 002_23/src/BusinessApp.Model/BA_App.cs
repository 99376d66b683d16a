namespace BusinessApp.Model
{
    public class BA_App
    {
        public int Id { get; set; }
        public string Name { get; set; }

        // The template new instances are set up from: a path relative to the program's folder, with '\' or '/'.
        public string SiteTemplatePath { get; set; }
    }
}
