/*
 * Contract for adding, listing and removing instance administrators; removal works either by
 * principal id or by login name.
 */
using System.Collections.Generic;
using BusinessApp.BLL.Objects;

namespace BusinessApp.BLL.Managers
{
    public interface IAdministratorManager
    {
        AdministratorDto AddAdministrator(int instanceId, string loginName);
        IEnumerable<AdministratorDto> GetAllByPrincipalIds(List<int> principalIds, string instanceUrl);
        void Remove(int instanceId, int principalId);
        void Remove(int instanceId, string loginName);
    }
}
