/*
 * Web-socket status reported in a ping; the state is always written, even the enum default, and a
 * null description is omitted.
 */
using System.Net.WebSockets;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Resto.Front.Api.ZenbeNo.Ping.Models
{
    public class PluginWebSocketState
    {
        [JsonProperty("state", DefaultValueHandling = DefaultValueHandling.Include)]
        public WebSocketState State { get; set; }

        [JsonProperty("description", DefaultValueHandling = DefaultValueHandling.Ignore)]
        public string Description { get; set; }
    }
}
