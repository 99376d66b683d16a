/*
 * Repositories over one shared store, and the call that commits them.
 */
using Briretro.DAL.Repository;

namespace BusinessApp.DAL.UnitOfWork
{
    public interface IBusinessAppUnitOfWork
    {
        IRepository<T> GetRepository<T>() where T : class;
        int SaveChanges();
    }
}
