using System;
using System.Linq;
using System.Xml.Linq;

namespace Briretro.BLL.Managers.Contracts
{
    // Translations of the Meldevia configuration: /Config/Translations/Text[@Key] with one child element per language tag,
    // e.g. <Text Key="Page"><da-dk>Side</da-dk></Text>. The language tag is compared without regard to case.
    public class TranslationManager : ITranslationManager
    {
        private readonly IConfigurationManager _configurationManager;

        public TranslationManager(IConfigurationManager configurationManager)
        {
            _configurationManager = configurationManager;
        }

        // The text in the language; when there is none, the text itself (or an empty string unless textWhenMissing).
        public string Translate(string text, string languageTag, bool textWhenMissing)
        {
            // With no root or no Translations element there are no texts, so every lookup misses.
            var texts = _configurationManager.GetMeldeviaConfiguration(true).Root?.Element("Translations")?.Elements("Text") ?? Enumerable.Empty<XElement>();
            // Keys match exactly, with case. When several texts share a key, the first matching
            // language element across them wins.
            var translation = texts.Where(t => string.Equals((string)t.Attribute("Key"), text, StringComparison.Ordinal))
                .SelectMany(t => t.Elements())
                .FirstOrDefault(l => string.Equals(l.Name.LocalName, languageTag, StringComparison.OrdinalIgnoreCase));
            // For example, Translate("Page", "DA-DK", false) gives "Side", and an unknown tag
            // gives an empty string.
            return translation != null ? translation.Value : textWhenMissing ? text : string.Empty;
        }
    }
}
