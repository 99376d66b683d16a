/*
 * One row of a web form, holding the row's columns in order.
 */
using System.Collections.Generic;

namespace Webform.BLL.Models
{
    public class WebFormRow
    {
        public List<WebFormColumn> Columns { get; set; }
    }
}
