namespace BusinessApp.AppService.V2.ResponseModels
{
    // A new instance of an app.
    public class AppInstanceResult
    {
        /// <summary>
        /// Identifies the created instance. The other fields describe it.
        /// </summary>
        public int Id { get; set; }
        public string AppName { get; set; }
        public string Title { get; set; }
        public string Url { get; set; }
    }
}
