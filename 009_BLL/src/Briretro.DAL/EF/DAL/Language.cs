/*
 * A language that items and principals can refer to, keyed by its tag string.
 */
using System.ComponentModel.DataAnnotations;

namespace Briretro.DAL.EF.DAL
{
    public class Language
    {
        [Key]
        public string LanguageTag { get; set; }
        public string DisplayName { get; set; }
        public bool Active { get; set; }
    }
}
