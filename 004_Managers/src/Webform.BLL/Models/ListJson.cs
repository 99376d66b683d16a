namespace Webform.BLL.Models
{
    // The SharePoint list that receives the form's answers.
    public class ListJson
    {
        /// <summary>
        /// The list is named by Title only; no id is sent with it.
        /// </summary>
        public string Title { get; set; }
        public bool IsChecked { get; set; }
        public bool Hidden { get; set; }
    }
}
