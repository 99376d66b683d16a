/*
 * Every repository from GetRepository shares the one context, so changes made through any of them
 * are written together by SaveChanges.
 */
using System;
using Briretro.DAL.Repository;
using BusinessApp.Model;

namespace BusinessApp.DAL.UnitOfWork
{
    // One BriretroBusinessAppEntities for the work of one caller.
    public class BusinessAppUnitOfWork : IBusinessAppUnitOfWork, IDisposable
    {
        /// <summary>
        /// Created with the object and released only by Dispose.
        /// </summary>
        private readonly BriretroBusinessAppEntities _context = new BriretroBusinessAppEntities();

        public IRepository<T> GetRepository<T>() where T : class
        {
            // A new Repository object on each call, over the same context.
            return new Repository<T>(_context);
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
