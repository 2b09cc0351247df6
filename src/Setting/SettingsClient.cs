/*
 * Requests plugin settings from the payment service by organization, terminal and CRM id, either
 * by reading them directly or by posting a connect code and taking the settings from the reply.
 * The read goes through the base client's Get. The connect call posts through its own WebClient
 * helper, which logs the request and the response and turns any failure into an error string
 * rather than an exception. Server address, ids and bearer token come from the base class.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using System;
using System.Net;
using System.Text;

namespace Resto.Front.Api.ZenbeNo.Setting
{
    public class SettingsClient : PaymentServiceClient
    {
        private static readonly PluginLogger _logger = new PluginLogger("SettingsClient");

        private readonly string _relativePathForGetSettingsWithCrmId = "/api/obdatec/plugin/settings/crm_id";
        private readonly string _relativePathForGetSettings = "/api/obdatec/plugin/settings";
        private readonly string _relativePathForConnect = "/api/obdatec/plugin/connect";

        public SettingsClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider, "Settings", true, new JsonSerializerSettings { Formatting = Formatting.None })
        {
        }

        public ObdatecSettingsResponse GetObdatecSettings()
        {
            string path = UrlHelper.CombineUrl(_serverAddress, _relativePathForGetSettingsWithCrmId);

            // All three ids go in the query string; the status code is not looked at here.
            return Get<ObdatecSettingsResponse>(path, out HttpStatusCode statusCode, query: $"organization_id={_organizationId}&terminal_id={_terminalId}&crm_id={_crmId}");
        }

        /// <summary>
        /// On failure returns null and sets error to the server's error body or the exception
        /// message. On success error is null and the response body is deserialized.
        /// </summary>
        public ObdatecSettingsResponse ConnectAndGetSettings(string code, out string error)
        {
            string url = UrlHelper.CombineUrl(_serverAddress, _relativePathForConnect);
            var requestData = new
            {
                organization_id = _organizationId,
                terminal_id = _terminalId,
                crm_id = _crmId,
                code = code
            };

            // используем прямой WebClient: мы часто ловили WebException и нам нужно логировать её, несмотря на AllowNon200HttpRequests
            var responseData = PostViaWebClient(requestData, url, out error);

            // Only a non-empty error counts as failure; the helper sets error to null on success.
            if (!string.IsNullOrEmpty(error))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<ObdatecSettingsResponse>(responseData);
        }

        /// <summary>
        /// Sends the request object as JSON with null members left out, UTF-8 encoded and with the
        /// bearer token, then returns the raw response body. Every exception is caught, so callers
        /// only ever see null plus an error text.
        /// </summary>
        private string PostViaWebClient(object request, string url, out string error)
        {
            string requestData = JsonConvert.SerializeObject(request, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented
            });
            using (var client = new WebClient())
            {
                client.Headers.Add("Content-Type", "application/json");
                client.Headers.Add("Authorization", $"Bearer {_token}");
                client.Encoding = Encoding.UTF8;

                try
                {
                    _logger.Info("POST to URL: " + url);
                    _logger.Info("Request: " + requestData);

                    // WebClient throws WebException for non-success HTTP statuses, so server-side
                    // errors arrive in the catch below rather than as a returned body.
                    var responseData = client.UploadString(url, "POST", requestData);

                    _logger.Info("Response: " + responseData);
                    error = null;
                    return responseData;
                }
                catch (WebException e)
                {
                    // Response is null when no reply was received, for example on a connection
                    // failure; that case falls through to the message-based error below.
                    using (var response = e.Response)
                    {
                        var stream = response?.GetResponseStream();
                        if (stream != null)
                        {
                            using (var reader = new System.IO.StreamReader(stream))
                            {
                                string responseData = reader.ReadToEnd();
                                _logger.Error("WebException response: " + responseData, e);
                                // The server's own error text is handed to the caller as the error
                                // instead of the generic exception message.
                                error = responseData;
                                return null;
                            }
                        }
                    }

                    _logger.Error("WebException on request", e);
                    error = e.Message;
                    return null;
                }
                catch (Exception ex)
                {
                    // Any other failure, such as a serialization or URI error, is reported by its
                    // message.
                    _logger.Error("Error on send request", ex);
                    error = ex.Message;
                    return null;
                }
            }
        }
    }
}
