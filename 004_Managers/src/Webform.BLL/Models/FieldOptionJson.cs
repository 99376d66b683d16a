/*
 * One named option of a form field's choices, in its options array.
 */
namespace Webform.BLL.Models
{
    public class FieldOptionJson
    {
        public string name { get; set; }
    }
}
