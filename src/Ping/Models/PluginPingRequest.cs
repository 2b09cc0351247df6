/*
 * Ping request body: the base request fields plus the plugin state, which is always written, and
 * optional parameters, which are omitted when null.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.Ping.Models
{
    public class PluginPingRequest : BaseReqRespModel
    {
        [JsonProperty("state", DefaultValueHandling = DefaultValueHandling.Include)]
        public PluginState State { get; set; }

        [JsonProperty("parameters", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public Dictionary<string, string> Parameters { get; set; }
    }
}
