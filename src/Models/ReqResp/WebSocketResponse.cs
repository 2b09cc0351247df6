/*
 * A websocket response with a success flag, data, an error code and a description that defaults to
 * a success text.
 */
namespace Resto.Front.Api.ZenbeNo.Models.ReqResp
{
    public class WebSocketResponse: BaseReqRespModel
    {
        public bool success { get; set; }

        public object data { get; set; }

        public string errorCode { get; set; }

        public string description { get; set; } = "Успешно";
    }
}
