/*
 * Declares a parameterless, synchronous Validate with no return value for instance creation.
 */
namespace BusinessApp.AppService.V2.DomainLogic.Permission
{
    public interface IIsCurrentUserAllowedToCreateInstance
    {
        void Validate();
    }
}
