/*
 * Contract for listing languages, finding one by code, and switching a language on or off.
 */
using System.Collections.Generic;
using Briretro.DAL.EF.DAL;

namespace Briretro.BLL.Managers
{
    public interface ILanguageManager
    {
        IEnumerable<Language> GetAvailableLanguages();
        Language GetLanguage(string languageCode);
        void ActivateLanguage(string languageCode);
        void DeactivateLanguage(string languageCode);
    }
}
