/*
 * The data access contract for one entity type. Query results stay IQueryable so callers can
 * compose filters before running them. Add, Update and Delete only change the context's tracking,
 * and nothing is written until IUnitOfWork.SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Briretro.DAL.Repository
{
    public interface IRepository<T> where T : class
    {
        IQueryable<T> Query();
        IQueryable<T> Query(params Expression<Func<T, object>>[] includes);
        IEnumerable<T> SqlQuery(string sql, params object[] parameters);
        T GetByKey(params object[] keyValues);
        T Add(T entity);
        T Update(T entity);
        void Delete(T entity);
        void Delete(params object[] keyValues);
        void AddOrUpdate(T entity);
    }
}
