/*
 * Reads content types from the database as ContentType objects, either the whole list or one by
 * id. Each call opens its own connection on a new container, lets a ContentTypes query fill a
 * reader, and maps each row with one shared helper.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Threading.Tasks;
using Noticeboard.BLL.Extensions;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.Queries;
using Noticeboard.BLL.V3.Models;

namespace Noticeboard.BLL.V3.Features
{
	public class GetContentTypes
	{
		public class Options
		{
			public bool includeInactive = false;
		}

		/// <summary>
		/// These are direct casts, so a database null in any of these columns throws
		/// InvalidCastException instead of giving a null field.
		/// </summary>
		private ContentType GetContentTypeFromReaderRow(DbDataReader reader) => new ContentType
		{
			Id = (int)reader["ContentTypeID"],
			Name = (string)reader["Name"],
			MetaData = (string)reader["ExtendedProperties"],
			Active = (bool)reader["Active"]
		};

		public async Task<List<ContentType>> GetContentTypesAsync(Options options)
		{
			using (var container = new MeldeviaContainer())
			{
				var cmd = container.Database.Connection.CreateCommand();
				await cmd.Connection.OpenAsync();

				var rtn = new List<ContentType>();

				// The includeInactive option is passed on to the query to decide whether inactive
				// rows are returned.
				using (var reader = await new ContentTypes().GetAll(cmd, options.includeInactive))
				{
					while (await reader.ReadAsync())
					{
						rtn.Add(GetContentTypeFromReaderRow(reader));
					}
				}

				cmd.Connection.Close();

				return rtn;
			}
		}

		public async Task<ContentType> GetContentTypeAsync(int id)
		{
			using (var container = new MeldeviaContainer())
			{
				var cmd = container.Database.Connection.CreateCommand();
				await cmd.Connection.OpenAsync();

				ContentType rtn = null;

				using (var reader = await new ContentTypes().Get(cmd, id))
				{
					// Only the first row is read, and the result stays null when no row matches
					// the id.
					if (await reader.ReadAsync())
					{
						rtn = GetContentTypeFromReaderRow(reader);
					}
				}

				cmd.Connection.Close();

				return rtn;
			}
		}
	}
}
