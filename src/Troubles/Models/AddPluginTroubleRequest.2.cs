/*
 * Request body that reports a plugin trouble. The type is sent as "trouble", and the description
 * is left out when null.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Troubles.Enums;

namespace Resto.Front.Api.ZenbeNo.Troubles.Models
{
	public class AddPluginTroubleRequest : BaseReqRespModel
	{
		[JsonProperty("trouble")]
		public PluginTroubleType Trouble { get; set; } 
		
		[JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
		public string Description { get; set; } 
	}
}
