using System.Threading.Tasks;
using BusinessApp.Model;
using Briretro.BLL.Objects;

namespace BusinessApp.AppService.V2.DomainLogic.Principal
{
    // This interface describes the methods that are required by the Business App to perform its security mapping
    // between a BusinessApp Principal, Role and Site
    public interface IBusinessAppPrincipalManager
    {
        /// <returns>This method will return the Business App Principal associated with the current user,
        /// or null if the user does not exist in the Business App database</returns>
        Task<BA_Principal> GetCurrentBusinessAppPrincipalAsync();

        /// <summary>
        /// Blocking counterpart of the async lookup; treat a null result the same way.
        /// </summary>
        BA_Principal GetCurrentBusinessAppPrincipal();

        /// <summary>
        /// Retrieves the principal that represents the anonymous or general access to the site
        /// </summary>
        BA_Principal GetDefaultPrincipal();

        /// <summary>
        /// Looks up by Business App principal id, not by a PrincipalDto.
        /// </summary>
        BA_Principal GetBusinessAppPrincipal(int principalId);

        /// <summary>
        /// Returns a PrincipalDto, a separate type from BA_Principal.
        /// </summary>
        PrincipalDto GetCurrentMeldeviaPrincipal();
        PrincipalDto EnsurePrincipal(PrincipalDto principalDto);
    }
}
