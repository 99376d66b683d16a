/*
 * Manual pages alongside display templates; both lists start empty.
 */
using System.Collections.Generic;

namespace Manual.Models
{
    public class Relevant
    {
        public List<ManualPage> ManualPages { get; set; } = new List<ManualPage>();
        public List<DisplayTemplate> DisplayTemplates { get; set; } = new List<DisplayTemplate>();
    }
}
