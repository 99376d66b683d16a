using System.Collections.Generic;
using System.Linq;

namespace Briretro.DAL.Repository
{
    public interface IRepository<T> where T : class
    {
        IQueryable<T> Query();
        IEnumerable<T> SqlQuery(string sql, params object[] parameters);
        T GetByKey(params object[] keyValues);
        void Add(T entity);
        void Update(T entity);
        void Delete(T entity);
        void AddOrUpdate(T entity);
    }
}
