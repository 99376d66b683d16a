/*
 * Reads and toggles rows of the Language table through the injected unit of work, which every
 * method uses for both the repository and the save. Codes are lowered before lookup, so callers
 * may pass them in any casing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.UnitOfWork;

namespace Briretro.BLL.Managers
{
    // The languages of the Language table; users may choose the active ones.
    public class LanguageManager : ILanguageManager
    {
        private readonly IUnitOfWork _unitOfWork;

        public LanguageManager(IUnitOfWork unitOfWork)
        {
            _unitOfWork = unitOfWork;
        }

        public IEnumerable<Language> GetAvailableLanguages()
        {
            // Returns every language, active or not, ordered by tag and materialised into a list.
            return _unitOfWork.GetRepository<Language>().Query().OrderBy(l => l.LanguageTag).ToList();
        }

        public Language GetLanguage(string languageCode)
        {
            var code = (languageCode ?? string.Empty).ToLower();
            // Returns only an active language; an unknown or inactive code gives null, as does
            // null input, which becomes an empty code.
            return _unitOfWork.GetRepository<Language>().Query().FirstOrDefault(l => l.LanguageTag == code && l.Active);
        }

        public void ActivateLanguage(string languageCode)
        {
            SetActive(languageCode, true);
        }

        public void DeactivateLanguage(string languageCode)
        {
            SetActive(languageCode, false);
        }

        private void SetActive(string languageCode, bool active)
        {
            // The key lookup has no Active filter, so an inactive language can be reactivated; an
            // unknown code throws ArgumentException.
            var language = _unitOfWork.GetRepository<Language>().GetByKey((languageCode ?? string.Empty).ToLower());
            if (language == null)
            {
                throw new ArgumentException($"Unknown language {languageCode}");
            }

            language.Active = active;
            // The flag change is persisted only by this SaveChanges call.
            _unitOfWork.SaveChanges();
        }
    }
}
