/*
 * Holds a single cloud setting, the websocket_server string.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class CloudSettings
    {
        public string websocket_server { get; set; }
    }
}
