using System.Collections.Generic;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
	public class GraphListResponse<T>
	{
		public List<T> Value { get; set; }
	}
}
