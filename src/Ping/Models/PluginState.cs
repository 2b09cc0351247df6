/*
 * Wraps the web-socket state; the key is written even when null.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.ZenbeNo.Ping.Models
{
    public class PluginState
    {
        [JsonProperty("webSocket", DefaultValueHandling = DefaultValueHandling.Include)]
        public PluginWebSocketState WebSocket { get; set; }
    }
}
