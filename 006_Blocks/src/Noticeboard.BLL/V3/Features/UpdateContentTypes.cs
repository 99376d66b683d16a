/*
 * Replaces a content type's metadata for a noticeboard admin. It checks permission first, then
 * checks that the metadata parses as JSON, and only then opens a connection and runs the update.
 */
using System;
using System.Data.Common;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Noticeboard.BLL.Extensions;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.Queries;
using Noticeboard.BLL.V3.Models;

namespace Noticeboard.BLL.V3.Features
{
	public class UpdateContentTypes
	{
		readonly GetIsUserNoticeboardAdmin getIsUserNoticeboardAdmin;

		public UpdateContentTypes(GetIsUserNoticeboardAdmin getIsUserNoticeboardAdmin)
		{
			this.getIsUserNoticeboardAdmin = getIsUserNoticeboardAdmin;
		}

		public async Task UpdateContentTypesAsync(int id, string metadata)
		{
			bool isAdmin = await getIsUserNoticeboardAdmin.ExecuteAsync();
			// Non-admins get UnauthorizedAccessException, and nothing is parsed or written.
			if (!isAdmin)
				throw new UnauthorizedAccessException();
			// Parsing only checks the JSON. The original string is stored unchanged, and a failed
			// parse becomes ArgumentException.
			try {JToken.Parse(metadata);} catch (Exception e) {throw new ArgumentException("Invalid metadata json");}

			using (var container = new MeldeviaContainer())
			{
				var cmd = container.Database.Connection.CreateCommand();
				await cmd.Connection.OpenAsync();
				await new ContentTypes().Update(cmd, id, metadata);
				cmd.Connection.Close();
			}
		}
	}
}
