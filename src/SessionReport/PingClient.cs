/*
 * Sends a plugin ping to the payment service by POSTing the request as unindented JSON to a fixed
 * relative path joined onto the base client's server address.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Ping.Models;
using Resto.Front.Api.ZenbeNo.Setting;

namespace Resto.Front.Api.ZenbeNo.SessionReport
{
    public class PingClient : PaymentServiceClient
    {
        private readonly string _relativePath = "api/ping/plugin";
        public PingClient(IPaymentServiceAddressProvider serviceAddressProvider) : base(serviceAddressProvider, "Ping", false,
            new JsonSerializerSettings { Formatting = Formatting.None })
        {
        }

        #region PingServiceMethods

        public void SendPing(PluginPingRequest request)
        {
            // The relative path is combined with _serverAddress, which comes from the base class.
            Post(UrlHelper.CombineUrl(_serverAddress, _relativePath), request);
        }

        #endregion
    }
}
