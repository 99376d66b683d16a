/*
 * The contract for a unit of work. It hands out repositories over one context, runs raw SQL for
 * reads and commands, and commits with SaveChanges, which returns the number of rows written.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Data;
using System.Data.SqlClient;
using Briretro.DAL.Repository;

namespace Briretro.DAL.UnitOfWork
{
    public interface IUnitOfWork
    {
        IRepository<T> GetRepository<T>() where T : class;
        IEnumerable<T> SqlQuery<T>(string sql, params object[] parameters);
        Task<IEnumerable<T>> SqlQueryAsync<T>(string sql, params object[] parameters);
        int SqlQuery(string sql, CommandType commandType, params SqlParameter[] parameters);
        int SqlCommand(string sql, params object[] parameters);
        int SaveChanges();
    }
}
