/*
 * Manages the BA_InstancePrincipal rows that make principals administrators of an instance. Adding
 * lets sponsors and category administrators through without the instance admin check. Removing
 * requires that check through IRoleManager. Both load the instance with its administrators via
 * GetInstance, change the collection and save. Results are built from IPrincipalManager lookups
 * via ToDto.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using BusinessApp.AppService.V2.DomainLogic.Principal;
using BusinessApp.BLL.Objects;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.BLL.Managers
{
    // The administrators of an instance (BA_Instance.Administrators).
    public class AdministratorManager : IAdministratorManager
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IPrincipalManager _principalManager;
        private readonly IBusinessAppPrincipalManager _businessAppPrincipalManager;
        private readonly IRoleManager _roleManager;
        private readonly IRightsManager _rightsManager;

        public AdministratorManager(IBusinessAppUnitOfWork uow, IPrincipalManager principalManager, IBusinessAppPrincipalManager businessAppPrincipalManager, IRoleManager roleManager, IRightsManager rightsManager)
        {
            _uow = uow;
            _principalManager = principalManager;
            _businessAppPrincipalManager = businessAppPrincipalManager;
            _roleManager = roleManager;
            _rightsManager = rightsManager;
        }

        // An instance administrator, or a sponsor or category administrator (who may make themselves one), adds one.
        public AdministratorDto AddAdministrator(int instanceId, string loginName)
        {
            if (!_rightsManager.IsCurrentUserInAnyMeldeviaRole(MeldeviaRole.Sponsor, MeldeviaRole.CategoryAdministrator))
            {
                // Everyone else must be an instance administrator or gets
                // UnauthorizedAccessException, before the instance is even looked up.
                _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            }

            var instance = GetInstance(instanceId);
            var principal = _businessAppPrincipalManager.EnsurePrincipal(new PrincipalDto { LoginName = loginName });
            // Adding an existing administrator saves nothing but still returns its DTO.
            if (instance.Administrators.All(a => a.PrincipalId != principal.PrincipalID))
            {
                instance.Administrators.Add(new BA_InstancePrincipal { PrincipalId = principal.PrincipalID });
                _uow.SaveChanges();
            }

            return ToDto(_principalManager.GetPrincipalById(principal.PrincipalID));
        }

        public IEnumerable<AdministratorDto> GetAllByPrincipalIds(List<int> principalIds, string instanceUrl)
        {
            // Ids that resolve to no principal are dropped; the rest keep their order.
            return principalIds.Select(_principalManager.GetPrincipalById).Where(p => p != null).Select(ToDto).ToList();
        }

        public void Remove(int instanceId, int principalId)
        {
            Remove(instanceId, a => a.PrincipalId == principalId);
        }

        public void Remove(int instanceId, string loginName)
        {
            // Each administrator row is resolved to its login and compared without regard to case.
            // A null loginName matches rows whose principal cannot be resolved.
            Remove(instanceId, a => string.Equals(_principalManager.GetPrincipalById(a.PrincipalId)?.LoginName, loginName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Both Remove overloads funnel through here, so both need instance admin rights, with no
        /// exception for sponsors.
        /// </summary>
        private void Remove(int instanceId, Func<BA_InstancePrincipal, bool> which)
        {
            _roleManager.EnsureCurrentUserIsInstanceAdmin(instanceId);
            // Every matching row is deleted, possibly none. ToList fixes the set of rows before
            // any of them is deleted.
            GetInstance(instanceId).Administrators.Where(which).ToList().ForEach(_uow.GetRepository<BA_InstancePrincipal>().Delete);
            _uow.SaveChanges();
        }

        private BA_Instance GetInstance(int instanceId)
        {
            // Administrators are loaded with the instance because every caller reads or changes
            // them.
            var instance = _uow.GetRepository<BA_Instance>().Query(i => i.Administrators).FirstOrDefault(i => i.Id == instanceId);
            if (instance == null)
            {
                throw new ArgumentException("Instance not found with id: " + instanceId);
            }

            return instance;
        }

        private static AdministratorDto ToDto(PrincipalDto principal)
        {
            return new AdministratorDto { PrincipalId = principal.PrincipalID, LoginName = principal.LoginName, DisplayName = principal.DisplayName, Email = principal.Email };
        }
    }
}
