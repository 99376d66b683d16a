namespace BusinessApp.AppService.V2.ResponseModels
{
    // A BusinessApp application (BA_App); Id 0 when there is none.
    public class AppResult
    {
        public int Id { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Relative or absolute form is not fixed by this type.
        /// </summary>
        public string SiteTemplatePath { get; set; }
    }
}
