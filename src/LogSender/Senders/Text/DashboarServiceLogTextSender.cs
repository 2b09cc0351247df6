/*
 * Posts log text for a request to an address built from the request data's url plus the request
 * id. Each overload checks its arguments and reports empty input as a failure without sending. It
 * then posts either a UTF-8 string or a raw stream body. Success means an exact 200 status, and
 * the response body becomes the result message either way.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.Models;

namespace Resto.Front.Api.ZenbeNo.LogSender.Senders.Text
{
    internal class DashboarServiceLogTextSender : DashboardServiceLogSenderBase, ILogTextSender
    {
        public async Task<LogSendResult> SendTextByRequest(string text, Request request, GetLogTextFromPluginRequestData requestData)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            // Empty text is rejected before the URL check, so a missing URL is not reported when
            // there is nothing to send.
            if (string.IsNullOrEmpty(text))
            {
                return new LogSendResult(false, "No data to send");
            }

            // Unlike the file sender, the URL comes straight from requestData and not from
            // serviceOptions.
            var url = requestData.url;
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            var uploadUri = UriHelper.CombineUri(url, request.id.ToString());
            var response = await UploadTextToUriAsync(text, uploadUri);
            var responseStr =  await response.Content.ReadAsStringAsync();
            return new LogSendResult(response.StatusCode == HttpStatusCode.OK, responseStr);
        }

        public async Task<LogSendResult> SendTextByRequest(MemoryStream stream, Request request, GetLogTextFromPluginRequestData requestData)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            // Only Length is checked. StreamContent sends from the stream's current position, so
            // the caller must leave Position at the start of the data.
            if (stream == null || stream.Length == 0)
            {
                return new LogSendResult(false, "No data to send");
            }

            var url = requestData.url;
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            var uploadUri = UriHelper.CombineUri(url, request.id.ToString());
            var response = await UploadTextToUriAsync(stream, uploadUri);
            var responseStr = await response.Content.ReadAsStringAsync();
            return new LogSendResult(response.StatusCode == HttpStatusCode.OK, responseStr);
        }

        private async Task<HttpResponseMessage> UploadTextToUriAsync(string text, Uri uploadUri)
        {
            using (var httpClient = new HttpClient())
            {
                var stringContent = new StringContent(text, Encoding.UTF8);
                // Replacing the header drops the charset parameter that StringContent had set,
                // though the body bytes remain UTF-8.
                stringContent.Headers.ContentType = new MediaTypeHeaderValue("text/plain");
                return await httpClient.PostAsync(uploadUri, stringContent);
            }
        }

        private async Task<HttpResponseMessage> UploadTextToUriAsync(MemoryStream data, Uri uploadUri)
        {
            using (var httpClient = new HttpClient())
            {
                // No content type is set for the stream body, and each call uses its own
                // HttpClient.
                var streamContent = new StreamContent(data);
                return await httpClient.PostAsync(uploadUri, streamContent);
            }
        }
    }
}
