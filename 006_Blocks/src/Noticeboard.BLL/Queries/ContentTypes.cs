/*
 * Each method sets the CommandText of a command the caller supplies, adds its parameters and
 * executes it. The readers returned belong to the caller to read and dispose. Parameters are added
 * to cmd, so a command serves one call.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading.Tasks;

namespace Noticeboard.BLL.Queries
{
    // The noticeboard's content types (table NB_ContentType); ExtendedProperties holds their metadata as JSON.
    public class ContentTypes
    {
        private const string Select = "SELECT ContentTypeID, Name, ExtendedProperties, Active FROM dbo.NB_ContentType";

        public async Task<DbDataReader> GetAll(DbCommand cmd, bool includeInactive)
        {
            // With includeInactive false, only rows with Active = 1 are returned; the result is
            // ordered by id either way.
            cmd.CommandText = Select + (includeInactive ? "" : " WHERE Active = 1") + " ORDER BY ContentTypeID";
            return await cmd.ExecuteReaderAsync();
        }

        public async Task<DbDataReader> Get(DbCommand cmd, int id)
        {
            cmd.CommandText = Select + " WHERE ContentTypeID = @id";
            cmd.Parameters.Add(new SqlParameter("@id", id));
            return await cmd.ExecuteReaderAsync();
        }

        public async Task Update(DbCommand cmd, int id, string metadataJson)
        {
            cmd.CommandText = "UPDATE dbo.NB_ContentType SET ExtendedProperties = @metadata WHERE ContentTypeID = @id";
            cmd.Parameters.Add(new SqlParameter("@id", id));
            cmd.Parameters.Add(new SqlParameter("@metadata", metadataJson));
            // No row affected means no content type has this id, which is reported as an
            // ArgumentException.
            if (await cmd.ExecuteNonQueryAsync() == 0)
            {
                throw new ArgumentException("There is no content type " + id);
            }
        }
    }
}
