/*
 * A labelled list of columns that make up one display layout.
 */
using System.Collections.Generic;

namespace Manual.Models
{
    public class DisplayTemplate
    {
        public string label { get; set; }
        public List<DisplayTemplateColumn> columns { get; set; }
    }
}
