/*
 * Sends a session report request by PUT to a fixed path on the payment service address.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.Setting;

namespace Resto.Front.Api.ZenbeNo.SessionReport
{
    public class SessionReportClient : PaymentServiceClient
    {
        /// <summary>
        /// Относительный путь api
        /// </summary>
        private readonly string relativePath = "api/sessionReport/plugin";

        /// <summary>
        /// Passes usePolly true. NullValueHandling.Ignore leaves null properties out of the JSON,
        /// and Formatting.None writes it without indentation.
        /// </summary>
        public SessionReportClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider, "SessionReport", usePolly: true, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None }) { }

        public void SendReport(Models.SessionReportRequest request)
        {
            // Put's string output is discarded, so the caller gets nothing from the response.
            Put(UrlHelper.CombineUrl(serverAddress, relativePath), out string _, request);
        }
    }
}
