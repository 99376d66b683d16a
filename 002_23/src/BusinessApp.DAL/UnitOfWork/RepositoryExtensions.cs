/*
 * Adds eager loading of navigation properties to a repository query.
 */
using System;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using Briretro.DAL.Repository;

namespace BusinessApp.DAL.UnitOfWork
{
    public static class RepositoryExtensions
    {
        // The entities with the given navigation properties loaded.
        public static IQueryable<T> Query<T>(this IRepository<T> repository, params Expression<Func<T, object>>[] includes) where T : class
        {
            // Applies each include in turn to the query; with no includes it returns
            // repository.Query() unchanged.
            return includes.Aggregate(repository.Query(), (query, include) => query.Include(include));
        }
    }
}
