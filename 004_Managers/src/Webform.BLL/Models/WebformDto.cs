using System.Collections.Generic;

namespace Webform.BLL.Models
{
    // A web form as the form builder sends it and as it is stored (XML) in blob storage under FileName.
    public class WebformDto
    {
        public string FileName { get; set; }
        public string SpHostUrl { get; set; }
        public string WebServerRelativeUrl { get; set; }
        public ListJson list { get; set; }
        /// <summary>
        /// Fields are reached only through Rows, then Columns; a form has no flat field list.
        /// </summary>
        public List<WebFormRow> Rows { get; set; }
    }
}
