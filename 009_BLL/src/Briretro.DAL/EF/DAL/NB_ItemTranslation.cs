using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Briretro.DAL.EF.DAL
{
    // An item's values in another language, as a JSON object (heading, summary, content and extended properties).
    public class NB_ItemTranslation
    {
        /// <summary>
        /// One row per item and language code, so each language is translated once per item.
        /// </summary>
        [Key, Column(Order = 0)]
        public int ItemID { get; set; }
        [Key, Column(Order = 1)]
        public string LanguageCode { get; set; }
        public string TranslatedValues { get; set; }
    }
}
