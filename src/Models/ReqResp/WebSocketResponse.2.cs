/*
 * Socket reply with the shared header, success flag, error code and any data; description holds a
 * fixed default text unless set.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models.ReqResp
{
    public class WebSocketResponse : BaseReqRespModel
    {
        public bool success { get; set; }
        public String description { get; set; } = "Успешно";
        public Object data { get; set; }
        public String errorCode { get; set; }
    }
}
