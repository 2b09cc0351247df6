/*
 * Sends a plugin ping request by POST to a fixed path on the payment service address, using
 * compact JSON.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.Ping.Models;
using Resto.Front.Api.ZenbeNo.Setting;

namespace Resto.Front.Api.ZenbeNo.SessionReport
{
    public class PingClient : PaymentServiceClient
    {
        /// <summary>
        /// Относительный путь api
        /// </summary>
        private readonly string relativePath = "api/ping/plugin";

        /// <summary>
        /// Passes usePolly false, unlike the session report and trouble clients, and leaves null
        /// properties in the JSON.
        /// </summary>
        public PingClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider, "Ping", usePolly: false, new JsonSerializerSettings { Formatting = Formatting.None }) { }

        public void SendPing(PluginPingRequest request)
        {
            // The address is built by joining the base client's serverAddress with the relative
            // path.
            Post(UrlHelper.CombineUrl(serverAddress, relativePath), request);
        }
    }
}
