/*
 * Uploads a session report to the payment service with an HTTP PUT to a fixed relative path,
 * writing unindented JSON that leaves out null properties.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.SessionReport.Models;

namespace Resto.Front.Api.ZenbeNo.SessionReport
{
    public class SessionReportClient : PaymentServiceClient
    {
        private readonly string _relativePath = "api/sessionReport/plugin";
        public SessionReportClient(IPaymentServiceAddressProvider serviceAddressProvider) : base(serviceAddressProvider, "SessionReport", true,
            new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.None })
        {
        }

        #region SessionServiceMethods

        public void SendReport(SessionReportRequest request)
        {
            // The out result of Put is thrown away, so callers get nothing back from the service.
            Put(UrlHelper.CombineUrl(_serverAddress, _relativePath), out _, request);
        }

        #endregion
    }
}
