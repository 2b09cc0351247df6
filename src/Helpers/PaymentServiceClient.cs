using Resto.Front.Api.ZenbeNo.Helpers.BaseHttpClient;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Setting;
using System.Net;
using System.Net.Http;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    /// <summary>
    /// Base for payment-service calls; every request carries a bearer token built once per process
    /// from the host identifiers.
    /// </summary>
    public abstract class PaymentServiceClient : BaseHttpClient.BaseHttpClient
    {
        protected static string organizationId;
        protected static string terminalId;
        protected static string crmId;
        protected static string token;
        protected readonly IPaymentServiceAddressProvider serviceAddressProvider;

        /// <summary>
        /// Runs once per process, so all clients share one token and it is never renewed while the
        /// process lives.
        /// </summary>
        static PaymentServiceClient()
        {
            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            token = PaymentServiceTokenGenerator.GenerateToken(organizationId, terminalId, crmId);
        }
        protected string serverAddress => serviceAddressProvider.Server;
        public PaymentServiceClient(IPaymentServiceAddressProvider serviceAddressProvider, string name, bool log = false, Newtonsoft.Json.JsonSerializerSettings jsonSerializerSettings = null)
            :base (name, serviceAddressProvider.Server, log, jsonSerializerSettings)
        {
            // Set after the base constructor, which has already received the server address.
            skipBaseUrl = true;
            this.serviceAddressProvider = serviceAddressProvider;
        }

        protected override void AddDefaultHeadersToRequest(HttpRequestMessage request)
        {
            request.Headers.Add("Authorization", $"Bearer {token}");
        }
    }
}
