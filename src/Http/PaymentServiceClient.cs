/*
 * Base for payment-service HTTP clients. Its static constructor reads the organization, terminal
 * and CRM ids once and generates one token that all derived clients share.
 * AddDefaultHeadersToRequest then sends that token as a bearer Authorization header on each
 * request.
 */
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Setting;
using System.Net;
using System.Net.Http;

namespace Resto.Front.Api.ZenbeNo.Http
{
    public abstract class PaymentServiceClient : BaseHttpClient.BaseHttpClient
    {
        protected static string _organizationId;
        protected static string _terminalId;
        protected static string _crmId;
        protected static string _token;
        protected readonly IPaymentServiceAddressProvider serviceAddressProvider;

        static PaymentServiceClient()
        {
            _organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            _terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
            _crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            _token = PaymentServiceTokenGenerator.GenerateToken(_organizationId, _terminalId, _crmId);
        }
        /// <summary>
        /// Read from the provider on each access, whereas the base constructor receives the Server
        /// value only once, at construction.
        /// </summary>
        protected string _serverAddress => serviceAddressProvider.Server;
        public PaymentServiceClient(IPaymentServiceAddressProvider serviceAddressProvider, string name, bool log = false, Newtonsoft.Json.JsonSerializerSettings jsonSerializerSettings = null)
            :base (name, serviceAddressProvider.Server, log, jsonSerializerSettings)
        {
            SkipBaseUrl = true;
            this.serviceAddressProvider = serviceAddressProvider;
        }

        protected override void AddDefaultHeadersToRequest(HttpRequestMessage request)
        {
            // The token comes from the static constructor with a 365-day lifetime; this class does
            // not regenerate it, so a long-running process keeps the same one.
            request.Headers.Add("Authorization", $"Bearer {_token}");
        }
    }
}
