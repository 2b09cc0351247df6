/*
 * Reply shape that holds a status, an error code and settings data.
 */
namespace Resto.Front.Api.ZenbeNo
{
    public class ConnectResponse
    {
        public ObdatecData data { get; set; }
        public string status { get; set; }
        public string errorCode { get; set; }
    }
}
