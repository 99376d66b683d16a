/*
 * One page of a Graph collection: its items in Value and the next page's link.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace BusinessApp.AppService.V2.DomainLogic.Office365Groups.Services
{
	public class GraphListResponse<T>
	{
		public List<T> Value { get; set; }

		[JsonProperty("@odata.nextLink")]
		public string NextLink { get; set; }
	}
}
