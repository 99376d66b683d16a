/*
 * Owns one MeldeviaContainer for its whole life. Every repository it hands out works on that
 * context, so SaveChanges commits their changes together. The raw SQL methods run on the same
 * connection. Dispose ends the context, after which neither the unit nor its repositories can be
 * used.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;
using Briretro.DAL.EF.DAL;
using Briretro.DAL.Repository;

namespace Briretro.DAL.UnitOfWork
{
    // One MeldeviaContainer for the work of one caller.
    public class UnitOfWork : IUnitOfWork, IDisposable
    {
        /// <summary>
        /// Created together with the unit. The unit is its only owner.
        /// </summary>
        private readonly MeldeviaContainer _context = new MeldeviaContainer();

        public IRepository<T> GetRepository<T>() where T : class
        {
            // Each call returns a new repository, but all of them share this context and its
            // tracked entities.
            return new Repository<T>(_context);
        }

        public IEnumerable<T> SqlQuery<T>(string sql, params object[] parameters)
        {
            // Database.SqlQuery never tracks the results, even entity types, so editing them
            // changes nothing on SaveChanges. ToList runs the query now.
            return _context.Database.SqlQuery<T>(sql, parameters).ToList();
        }

        public async Task<IEnumerable<T>> SqlQueryAsync<T>(string sql, params object[] parameters)
        {
            return await _context.Database.SqlQuery<T>(sql, parameters).ToListAsync();
        }

        // Runs the statement (text or stored procedure) on this unit's connection; the number of rows it changed.
        public int SqlQuery(string sql, CommandType commandType, params SqlParameter[] parameters)
        {
            var connection = _context.Database.Connection;
            // Remembers the starting state so the method closes only a connection it opened
            // itself. A connection the context already holds open stays open.
            var wasOpen = connection.State == ConnectionState.Open;
            if (!wasOpen)
            {
                connection.Open();
            }

            try
            {
                using (var command = connection.CreateCommand())
                {
                    command.CommandText = sql;
                    command.CommandType = commandType;
                    command.Parameters.AddRange(parameters);
                    // Returns the number of rows affected, or -1 when the statement sets NOCOUNT
                    // on or is not an insert, update or delete.
                    return command.ExecuteNonQuery();
                }
            }
            finally
            {
                if (!wasOpen)
                {
                    connection.Close();
                }
            }
        }

        public int SqlCommand(string sql, params object[] parameters)
        {
            // EF opens and closes the connection itself. Plain values are passed as parameters
            // referenced by {0}, {1} and so on in the SQL.
            return _context.Database.ExecuteSqlCommand(sql, parameters);
        }

        public int SaveChanges()
        {
            // Writes every tracked change from all of this unit's repositories in one call.
            return _context.SaveChanges();
        }

        public void Dispose()
        {
            // Releases the context and its connection. Repositories and entities from this unit
            // lose their context.
            _context.Dispose();
        }
    }
}
