/*
 * Implements IRepository over a DbContext that it shares but does not own or dispose. Reads come
 * from the context's DbSet. Writes change entity states, and they reach the database only when the
 * owner calls SaveChanges. Update merges values into an already tracked row instead of attaching a
 * second copy with the same key.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Migrations;
using System.Linq;
using System.Linq.Expressions;

namespace Briretro.DAL.Repository
{
    public class Repository<T> : IRepository<T> where T : class
    {
        private readonly DbContext _context;

        public Repository(DbContext context)
        {
            _context = context;
        }

        public IQueryable<T> Query()
        {
            return _context.Set<T>();
        }

        // The entities with the navigation paths to load with them (e.g. c => c.Links.Select(l => l.Viewers)).
        public IQueryable<T> Query(params Expression<Func<T, object>>[] includes)
        {
            // Starts from the whole set and wraps one Include per expression. With no includes,
            // Aggregate returns the seed, which is the plain set.
            return includes.Aggregate((IQueryable<T>)_context.Set<T>(), (query, include) => query.Include(include));
        }

        public IEnumerable<T> SqlQuery(string sql, params object[] parameters)
        {
            // ToList runs the SQL at once. The rows come back as entities that this context
            // tracks.
            return _context.Set<T>().SqlQuery(sql, parameters).ToList();
        }

        public T GetByKey(params object[] keyValues)
        {
            // Find looks in the context's local entities first and queries the database only if
            // none match. It returns null when no row has the key.
            return _context.Set<T>().Find(keyValues);
        }

        public T Add(T entity)
        {
            return _context.Set<T>().Add(entity);
        }

        // Saves all values of the entity; when this context already tracks the row, its tracked entity takes the values.
        public T Update(T entity)
        {
            if (_context.Entry(entity).State == EntityState.Detached)
            {
                // Takes the key property names from EF metadata, so the lookup works for single
                // and composite keys alike.
                var keys = ((IObjectContextAdapter)_context).ObjectContext.CreateObjectSet<T>().EntitySet.ElementType.KeyMembers
                    .Select(k => typeof(T).GetProperty(k.Name)).ToList();
                // Searches this context's in-memory entities for one with equal key values. For
                // example, an NB_Read detached with ItemID 5 and PrincipalID 7 matches a tracked
                // 5/7 row. Attaching a second instance with that key would throw.
                var tracked = _context.Set<T>().Local.FirstOrDefault(e => keys.All(k => Equals(k.GetValue(e), k.GetValue(entity))));
                if (tracked != null)
                {
                    _context.Entry(tracked).CurrentValues.SetValues(entity);
                    return tracked;
                }
            }

            // Setting Modified attaches a detached entity and marks every property changed, so
            // SaveChanges writes all columns.
            _context.Entry(entity).State = EntityState.Modified;
            return entity;
        }

        public void Delete(T entity)
        {
            _context.Set<T>().Remove(entity);
        }

        public void Delete(params object[] keyValues)
        {
            // If no row has these keys, GetByKey returns null and Remove throws
            // ArgumentNullException.
            Delete(GetByKey(keyValues));
        }

        public void AddOrUpdate(T entity)
        {
            // EF's migrations AddOrUpdate matches on the primary key. It queries the database and
            // then inserts the entity or copies its values onto the existing row.
            _context.Set<T>().AddOrUpdate(entity);
        }
    }
}
