/*
 * One column of a form row, holding that column's ordered form fields.
 */
using System.Collections.Generic;

namespace Webform.BLL.Models
{
    public class WebFormColumn
    {
        public List<FieldJson> Fields { get; set; }
    }
}
