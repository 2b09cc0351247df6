/*
 * Server payload for one plugin trouble report: the trouble kind and a description that is omitted
 * from the JSON when null, plus the fields of the base model.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.Troubles.Models
{
    public class AddPluginTroubleRequest : BaseReqRespModel
    {
        [JsonProperty("trouble")]
        public Enums.PluginTroubleType Trouble { get; set; }
        [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }
    }
}
