/*
 * Declares a parameterless, synchronous Validate for instance deletion with no return value.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToDeleteInstance
    {
        void Validate();
    }
}
