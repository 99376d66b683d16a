/*
 * Fetches oEmbed responses for an item's link at each allowed width and stores them in the item's
 * extended properties. When no video image is set, it also fills one in from a response thumbnail.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Noticeboard.BLL.Models;
using Noticeboard.BLL.V3.Models;
using OEmbedAuto;
using OEmbedAuto.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Briretro.BLL.Managers;

namespace Noticeboard.BLL.V3.Features
{
	public class HandleOembedVariations
	{
		readonly IAppSettingsManager appSettingsManager;

		public HandleOembedVariations(IAppSettingsManager appSettingsManager)
		{
			this.appSettingsManager = appSettingsManager;
		}

		public async Task ExecuteAsync(Item item)
		{
			if (item.ExtendedProperties != null && item.ExtendedProperties["link"] != null)
			{
				string url = item.ExtendedProperties.Value<string>("link");
				OEmbedRequester oRequester = new OEmbedRequester();
				var endpoint = await oRequester.GetEndpointUrl(url, true);
				var Embed = new Dictionary<String, OEmbedResponse>();
				// Widths are tried smallest first, and each response is keyed by the width it
				// reports. For sizes 320, 640 and 1280 from a provider capped at 800, the keys
				// become 320, 640 and 800, and the loop then stops.
				foreach (var width in appSettingsManager.AllowedOembedSizes.OrderBy(size => size))
				{
					var variation = await oRequester.GetEmbed(url, true, width, null, endpoint);
					if (variation != null)
					{
						// A response that reports no width is stored under the requested width,
						// and the loop ends.
						if (variation.Width == null)
						{
							Embed.Add(width.ToString(), variation);
							break;
						}
						Embed[variation.Width.Value.ToString()] = variation;
						if (variation.Width < width)
							break;

					}
				}
				JsonSerializer jsonSerializer = new JsonSerializer
				{
					ContractResolver = new CamelCasePropertyNamesContractResolver()
				};
				item.ExtendedProperties["oembed"] = JObject.FromObject(Embed, jsonSerializer);

				if ((item.ExtendedProperties["videoImage"] == null
					|| item.ExtendedProperties.Value<string>("videoImage") == null)
					&& Embed.Any(e => e.Value.Thumbnail_url != null))
				{
					var widestWithThumbnail = Embed.Last(e => e.Value.Thumbnail_url != null).Value;
					item.ExtendedProperties["videoImage"] = JToken.FromObject(widestWithThumbnail.Thumbnail_url);
					// This entry is added after oembed was serialized, so it appears only in
					// videoImageV3.
					Embed.Add("original", widestWithThumbnail);

					var videoImageV3 = JObject.FromObject(Embed.ToDictionary(k => k.Key, v => v.Value.Thumbnail_url));
					item.ExtendedProperties["videoImageV3"] = videoImageV3;

				}
			}
		}
	}

}
