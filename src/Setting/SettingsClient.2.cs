/*
 * Calls the payment service's plugin settings endpoints. One call fetches settings with
 * organization, terminal and CRM ids in the query string. The other posts those ids with a
 * confirmation code to connect, then parses the reply. The server address, the ids and the bearer
 * token all come from the base class. The connect call does not use the base request helper but
 * its own WebClient POST, which reports failures as an error string and a null result instead of
 * an exception.
 */
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net;
using System.Text;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.SessionReport;

namespace Resto.Front.Api.ZenbeNo.Setting
{
	public class SettingsClient : PaymentServiceClient
	{
		private static readonly PluginLogger _logger = new PluginLogger(nameof(SettingsClient));

		private readonly string relativePathForGetSettingsWithCrmId = "/api/obdatec/plugin/settings/crm_id";

		private readonly string relativePathForGetSettings = "/api/obdatec/plugin/settings";

		private readonly string relativePathForConnect = "/api/obdatec/plugin/connect";


		public SettingsClient(IPaymentServiceAddressProvider serviceAddressProvider) : base(
			serviceAddressProvider: serviceAddressProvider,
			prefix: "Settings",
			sendLogs: true,
			serializerSettings: new JsonSerializerSettings { Formatting = Formatting.None }
		)
		{ }

		public ObdatecSettingsResponse GetObdatecSettings()
		{
			var serverAddress = UrlHelper.CombineUrl(this.serverAddress, relativePathForGetSettingsWithCrmId);

			return Get<ObdatecSettingsResponse>(
				serverAddress,
				out _,
				$"organization_id={organizationId}&terminal_id={terminalId}&crm_id={crmId}"
			);
		}

		/// <summary>
		/// Returns null whenever the POST reported an error; otherwise the raw body is
		/// deserialized, and that step sits outside any try, so malformed JSON can still throw
		/// here.
		/// </summary>
		public ObdatecSettingsResponse ConnectAndGetSettings(string code, out string error)
		{
			string requestUrl = UrlHelper.CombineUrl(this.serverAddress, relativePathForConnect);
			var request = new { organization_id = organizationId, terminal_id = terminalId, crm_id = crmId, confirm_code = code };

			var response = PostViaWebClient(request, requestUrl, out error);

			if (!string.IsNullOrEmpty(error))
			{
				return null;
			}

			return JsonConvert.DeserializeObject<ObdatecSettingsResponse>(response);
		}

		/// <summary>
		/// Serializes with null members dropped and POSTs the result as UTF-8 JSON with the bearer
		/// token. On success error is null and the body is returned. On failure the result is null
		/// and error holds the server's response body, the WebException message, or another
		/// exception's message.
		/// </summary>
		private string PostViaWebClient(object request, string url, out string error)
		{
			var serializedRequest = JsonConvert.SerializeObject(request, new JsonSerializerSettings
			{
				NullValueHandling = NullValueHandling.Ignore,
				Formatting = Formatting.Indented
			});

			using (var client = new WebClient())
			{
				client.Headers.Add("Content-Type", "application/json");
				client.Headers.Add("Authorization", $"Bearer {token}");
				client.Encoding = Encoding.UTF8;

				try
				{
					_logger.SignedInfo($"Send request to '{url}'. Data:" + serializedRequest);

					var response = client.UploadString(url, "POST", serializedRequest); ;

					_logger.SignedInfo("Resp: " + response);

					error = null;

					return response;
				}
				catch (WebException webExc)
				{
					// An HTTP error status comes with a response, and its body becomes the error
					// text so the caller sees the service's own message. Failures with no response
					// fall through to the exception message below. This branch returns without
					// logging, unlike the other two.
					var httpResponseStream = webExc.Response?.GetResponseStream();
					if (httpResponseStream != null)
					{

						// Returns only for HTTP
						using (webExc.Response)
						using (var reader = new StreamReader(httpResponseStream))
						{
							// The body is read fully before the enclosing using blocks dispose the
							// reader and the response.
							var respMessage = reader.ReadToEnd();

							error = respMessage;
							return null;
						}
					}

					error = webExc.Message;
					_logger.SignedWarn("WebException", webExc);
					return null;
				}
				catch (Exception ex)
				{
					error = ex.Message;
					_logger.SignedWarn("Error", ex);
					return null;
				}
			}
		}
	}
}
