/*
 * A display template column: name, property, and flags for showing, requiring, hiding and person
 * values.
 */
namespace Manual.Models
{
    public class DisplayTemplateColumn
    {
        public string name { get; set; }
        public string prop { get; set; }
        public bool show { get; set; }
        public bool mandatory { get; set; }
        public bool canBeHidden { get; set; }
        public bool isPersonField { get; set; }
    }
}
