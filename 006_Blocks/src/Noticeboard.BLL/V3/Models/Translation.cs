/*
 * An item's values in one language, keyed by name and saved as JSON.
 */
using System.Collections.Generic;

namespace Noticeboard.BLL.V3.Models
{
    public class Translation
    {
        public string LanguageCode { get; set; }
        public Dictionary<string, object> TranslatedValues { get; set; }
    }
}
