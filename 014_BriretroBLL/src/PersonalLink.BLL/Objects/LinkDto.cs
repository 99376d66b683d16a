/*
 * One link with its target, look, owner and audience, plus FillSmartWords, which rewrites Name and
 * Url in place through ISmartWords.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;
using Briretro.BLL.SmartWords;
using Briretro.DAL.EF.DAL;

namespace PersonalLink.BLL.Objects
{
    public class LinkDto
    {
        public int Id { get; set; }
        /// <summary>
        /// Null when the link sits in no corporate category; UserCategoryID has no such empty value
        /// and is 0 when unset.
        /// </summary>
        public int? CorporateCategoryID { get; set; }
        public int UserCategoryID { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ImageUrl { get; set; }
        public string Url { get; set; }
        public bool OpenInNewWindow { get; set; }
        public int PrincipalID { get; set; }
        public PersonalLinkType Type { get; set; }
        /// <summary>
        /// Starts empty, and LinkCollectionUtility.IsLinkVisibleForCurrentPrincipal treats an empty
        /// or null list as visible to everyone.
        /// </summary>
        public List<PrincipalDto> LinkViewers { get; set; } = new List<PrincipalDto>();
        public string BackgroundColor { get; set; }
        public string FontColor { get; set; }
        public string IconName { get; set; }
        public bool IsRound { get; set; }
        public bool UseIcon { get; set; }
        public bool IsSystemLink { get; set; }

        // Replaces the smart words (e.g. [departmenturl]) in the name and the address with the current user's values.
        public void FillSmartWords(ISmartWords smartWords)
        {
            // Null and empty values are kept as they are, so ReplaceWithSmartWord only ever
            // receives non-empty text.
            Name = string.IsNullOrEmpty(Name) ? Name : smartWords.ReplaceWithSmartWord(Name);
            Url = string.IsNullOrEmpty(Url) ? Url : smartWords.ReplaceWithSmartWord(Url);
        }
    }
}
