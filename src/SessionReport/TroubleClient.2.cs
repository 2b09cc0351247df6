/*
 * Sends a plugin trouble request by PUT to a fixed path on the payment service address.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Troubles.Models;

namespace Resto.Front.Api.ZenbeNo.SessionReport
{
    public class TroubleClient : PaymentServiceClient
    {
        /// <summary>
        /// Относительный путь api
        /// </summary>
        private readonly string relativePath = "api/trouble/plugin";

        /// <summary>
        /// Passes usePolly true. NullValueHandling.Ignore leaves null properties out of the JSON,
        /// and Formatting.None writes it compactly.
        /// </summary>
        public TroubleClient(IPaymentServiceAddressProvider serverAddressProvider)
            : base(serverAddressProvider, "Trouble", usePolly: true, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None }) { }

        public void SendTrouble(AddPluginTroubleRequest request)
        {
            // The path is joined to the base client's serverAddress, and Put's string output is
            // discarded.
            Put(UrlHelper.CombineUrl(serverAddress, relativePath), out string _, request);
        }
    }
}
