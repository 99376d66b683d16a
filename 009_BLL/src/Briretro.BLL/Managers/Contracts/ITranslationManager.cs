/*
 * Contract for translating a text into the language with a given tag.
 */
namespace Briretro.BLL.Managers.Contracts
{
    public interface ITranslationManager
    {
        string Translate(string text, string languageTag, bool textWhenMissing);
    }
}
