using System;
using System.Linq;
using System.Xml.Linq;
using Briretro.BLL.Managers.Contracts;

namespace Briretro.BLL.Managers
{
    // Translations of the Meldevia configuration: /Config/Translations/Translation[@Text, @Locale] (locale in any case).
    public class TranslationManager : ITranslationManager
    {
        private readonly IConfigurationManager _configurationManager;

        public TranslationManager(IConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        // The text in the locale; without a translation the text itself, or null when no fallback is wanted.
        public string Translate(string text, string locale, bool fallbackToText)
        {
            var translation = _configurationManager.GetMeldeviaConfiguration(true).Root.Elements("Translations").Elements("Translation")
                .FirstOrDefault(t => (string)t.Attribute("Text") == text && string.Equals((string)t.Attribute("Locale"), locale, StringComparison.OrdinalIgnoreCase));
            return translation != null ? translation.Value : fallbackToText ? text : null;
        }
    }
}
