namespace Webform.BLL.Models
{
    // One form field; id is the SharePoint column's id once the column exists, properties a JSON text of settings.
    public class FieldJson
    {
        public string id { get; set; }
        public string type { get; set; }
        public string label { get; set; }
        public FieldOptionJson[] options { get; set; }
        public string properties { get; set; }
        /// <summary>
        /// Null when the field has no such bound; min and max are set independently.
        /// </summary>
        public double? min { get; set; }
        public double? max { get; set; }
    }
}
