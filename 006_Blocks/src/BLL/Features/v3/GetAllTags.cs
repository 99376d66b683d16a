using System.Data.Common;
using Noticeboard.BLL.Extensions;
using Briretro.DAL.EF.DAL;
using Noticeboard.BLL.Queries;
using Noticeboard.BLL.BLL.V3.Models;
using Newtonsoft.Json;
using Microsoft.SharePoint.Client;
using Microsoft.SharePoint.Client.Taxonomy;
using Briretro.BLL.Factories;
using System.Xml.Serialization;
using Noticeboard.BLL.Managers;

namespace Noticeboard.BLL.V3.Features
{
	public class GetAllTags
	{
		public GetAllTags()
		{
		}
	}
}
