/*
 * Ping message: the shared header plus a state tree holding the WebSocket state and its optional
 * description, and optional string parameters. The JSON names come from the attributes.
 */
using System.Collections.Generic;
using System.Net.WebSockets;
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

    public class PluginState
    {
        [JsonProperty("webSocket", DefaultValueHandling = DefaultValueHandling.Include)]
        public PluginWebSocketState WebSocket { get; set; }
    }

    public class PluginWebSocketState
    {
        /// <summary>
        /// Include writes the state even at the enum's default value; the description, like
        /// Parameters, is left out when null.
        /// </summary>
        [JsonProperty("state", DefaultValueHandling = DefaultValueHandling.Include)]
        public WebSocketState State { get; set; }

        [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }
    }
}
