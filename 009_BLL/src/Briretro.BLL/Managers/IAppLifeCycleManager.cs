/*
 * Contract for listing site collections, either all of them or the modern ones of a site type, and
 * for checking who owns the database.
 */
using System.Collections.Generic;
using Briretro.BLL.Objects;

namespace Briretro.BLL.Managers
{
    public interface IAppLifeCycleManager
    {
        IEnumerable<SiteCollectionDto> GetAllSitecollections();
        IEnumerable<SiteCollectionDto> GetModernSitecollections(string siteType);
        bool DatabaseBelongsToCurrentMeldeviaApplication();
    }
}
