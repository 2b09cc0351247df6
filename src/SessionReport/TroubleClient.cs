/*
 * Sends plugin trouble reports to api/trouble/plugin under the base server address, with null
 * fields omitted and compact JSON.
 */
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Troubles.Models;
using System.Net.WebSockets;
using Newtonsoft.Json;
namespace Resto.Front.Api.ZenbeNo.SessionReport
{
    public class TroubleClient: PaymentServiceClient
    {
        private readonly string _relativePath = "api/trouble/plugin";

        public TroubleClient(IPaymentServiceAddressProvider serverAddressProvider) : base(
            serverAddressProvider, "Trouble", true,
            new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.None,
            })
        {
        }
        public void SendTrouble(AddPluginTroubleRequest request)
        {
            // Uses PUT and discards the response; failures are not handled here.
            Put(UrlHelper.CombineUrl(_serverAddress, _relativePath), out _, request);
        }
    }

}
