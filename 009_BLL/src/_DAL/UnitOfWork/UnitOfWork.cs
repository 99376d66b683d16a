using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Threading.Tasks;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.Repository;

namespace Briretro.DAL.UnitOfWork
{
    // One MeldeviaContainer for the work of one caller.
    public class UnitOfWork : IUnitOfWork, IDisposable
    {
        private readonly MeldeviaContainer _context = new MeldeviaContainer();

        public IRepository<T> GetRepository<T>() where T : class
        {
            return new Repository<T>(_context);
        }

        public IEnumerable<T> SqlQuery<T>(string sql, params object[] parameters)
        {
            return _context.Database.SqlQuery<T>(sql, parameters).ToList();
        }

        public async Task<IEnumerable<T>> SqlQueryAsync<T>(string sql, params object[] parameters)
        {
            return await _context.Database.SqlQuery<T>(sql, parameters).ToListAsync();
        }

        public int SqlCommand(string sql, params object[] parameters)
        {
            return _context.Database.ExecuteSqlCommand(sql, parameters);
        }

        public int SaveChanges()
        {
            return _context.SaveChanges();
        }

        public void Dispose()
        {
            _context.Dispose();
        }
    }
}
