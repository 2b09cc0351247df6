/*
 * A websocket request carrying raw JSON data and a timeout value.
 */
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.ZenbeNo.Models.ReqResp
{
    public class WebSocketRequest: BaseReqRespModel
    {
        public JObject data { get; set; }

        public int timeout { get; set; }
    }
}
