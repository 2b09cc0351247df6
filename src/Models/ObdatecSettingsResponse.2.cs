/*
 * Reply wrapper holding a data part together with status, error code and message strings.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class ObdatecSettingsResponse
    {
        public ObdatecSettingsResponseData data { get; set; }
        public String status { get; set; }
        public String errorCode { get; set; }
        public String message { get; set; }
    }
}
