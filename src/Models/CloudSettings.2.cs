/*
 * Settings object with one property, the WebSocket server address.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class CloudSettings
    {
        public string websocket_server { get; set; }
    }
}
