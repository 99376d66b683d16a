/*
 * Links principals kept by the injected IPrincipalManager to BA_Principal rows of the unit of
 * work, using the same principal id. The plain getters return null when no row exists.
 * GetDefaultPrincipal and EnsurePrincipal instead create a missing row and save it at once.
 * EnsurePrincipal first resolves or creates the principal itself and then makes sure its row
 * exists, so later code can rely on both.
 */
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;
using Briretro.BLL.Objects;
using Briretro.DAL.EF.DAL;
using BusinessApp.DAL.UnitOfWork;
using BusinessApp.Model;

namespace BusinessApp.AppService.V2.DomainLogic.Principal
{
    // Meldevia principals (IPrincipalManager) and their BA_Principal rows, which roles, administrators and site creators name.
    public class BusinessAppPrincipalManager : IBusinessAppPrincipalManager
    {
        private readonly IBusinessAppUnitOfWork _uow;
        private readonly IPrincipalManager _principalManager;

        public BusinessAppPrincipalManager(IBusinessAppUnitOfWork uow, IPrincipalManager principalManager)
        {
            _uow = uow;
            _principalManager = principalManager;
        }

        public Task<BA_Principal> GetCurrentBusinessAppPrincipalAsync()
        {
            // Runs synchronously and wraps the result, so a missing principal gives a completed
            // task holding null.
            return Task.FromResult(GetCurrentBusinessAppPrincipal());
        }

        public BA_Principal GetCurrentBusinessAppPrincipal()
        {
            var current = GetCurrentMeldeviaPrincipal();
            // Returns null when there is no current principal or when it has no BA_Principal row
            // yet; this path never creates the row.
            return current == null ? null : GetBusinessAppPrincipal(current.PrincipalID);
        }

        public BA_Principal GetDefaultPrincipal()
        {
            // Unlike the getters, this creates the default principal's row on first use.
            return Ensure(_principalManager.DefaultPrincipalId);
        }

        public BA_Principal GetBusinessAppPrincipal(int principalId)
        {
            return _uow.GetRepository<BA_Principal>().Query().FirstOrDefault(p => p.PrincipalId == principalId);
        }

        public PrincipalDto GetCurrentMeldeviaPrincipal()
        {
            return _principalManager.GetCurrentPrincipal();
        }

        // The Meldevia principal named by PrincipalID, or else by LoginName (created when new), with its BA_Principal row.
        public PrincipalDto EnsurePrincipal(PrincipalDto principalDto)
        {
            // A new principal (id below 1) whose type is unset (0) is made a User before the
            // manager creates it.
            if (principalDto.PrincipalID < 1 && principalDto.Type == 0)
            {
                principalDto.Type = PrincipalType.User;
            }

            // An id above 0 is only looked up, never created; otherwise the manager ensures the
            // principal from the DTO's other fields.
            var principal = principalDto.PrincipalID > 0
                ? _principalManager.GetPrincipalById(principalDto.PrincipalID)
                : _principalManager.EnsurePrincipal(principalDto);
            if (principal == null)
            {
                // The message names the login name, or the id when the login name is null.
                throw new System.ArgumentException("Principal not found: " + (principalDto.LoginName ?? principalDto.PrincipalID.ToString()));
            }

            Ensure(principal.PrincipalID);
            return principal;
        }

        private BA_Principal Ensure(int principalId)
        {
            // Looking up first means a repeated call with the same id returns the stored row
            // instead of adding a second one.
            var existing = GetBusinessAppPrincipal(principalId);
            if (existing != null)
            {
                return existing;
            }

            var created = new BA_Principal { PrincipalId = principalId };
            _uow.GetRepository<BA_Principal>().Add(created);
            // A new row is saved immediately, so it exists before the caller goes on.
            _uow.SaveChanges();
            return created;
        }
    }
}
