/*
 * Replaces every bracketed occurrence of one tag, matched case-insensitively, with a fixed value.
 */
using System;
using System.Text.RegularExpressions;

namespace Briretro.BLL.SmartWords
{
    [Serializable()]
    public class SmartWord : ISmartWord
    {
        protected string SmartWordTag { get; set; }
        protected string SmartWordValue { get; set; }

        public SmartWord(string tag, string value)
        {
            SmartWordTag = tag;
            SmartWordValue = value;
        }

        public virtual string ReplaceWithSmartWord(string input)
        {
            if (string.IsNullOrEmpty(SmartWordValue) || string.IsNullOrWhiteSpace(SmartWordTag))
            {
                return input;
            }

            // Dollar signs are doubled so the value is inserted literally instead of being read as
            // a substitution reference; for example, "$1" becomes "$$1" and is written out as
            // "$1".
            return Regex.Replace(input, @"\[" + SmartWordTag + @"\]", SmartWordValue.Replace("$", "$$"), RegexOptions.IgnoreCase);
        }
    }
}
