/*
 * Posts the collected log lines as the raw request body to the request's url with the request id
 * appended, and treats HTTP 200 as success.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.LogSender.Senders.Files;
using Resto.Front.Api.ZenbeNo.LogSender.Senders.Text;

namespace Resto.Front.Api.ZenbeNo.LogSender.Senders.Text
{
    /// <summary>
    /// Отправяет лог-файлы в СП через сервис backstage api
    /// </summary>
    internal class ServiceLogTextSender : ServiceLogSenderBase, ILogTextSender
    {
        public async Task<LogSendResult> SendTextByRequest(MemoryStream stream, Guid requestId, GetLogTextFromPluginRequestData requestData)
        {
            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            // An empty stream produces a failed result without any HTTP call, and the provider
            // counts it as a failed sender.
            if (stream == null || stream.Length == 0)
            {
                return new LogSendResult(false, "No data to send");
            }

            var url = requestData.url;

            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            // Unlike the file sender, this sender always appends the request id.
            var uri = UriHelper.CombineUri(url, requestId.ToString());

            var response = await UploadTextToUriAsync(stream, uri);
            var responseString = await response.Content.ReadAsStringAsync();

            return new LogSendResult(response.StatusCode == HttpStatusCode.OK, responseString);
        }

        private async Task<HttpResponseMessage> UploadTextToUriAsync(MemoryStream data, Uri uploadUri)
        {
            using (var httpClient = new HttpClient())
            {
                // The stream is sent from its current position, which the provider resets to the
                // start before each sender.
                var streamContent = new StreamContent(data);

                return await httpClient.PostAsync(uploadUri, streamContent);
            }
        }
    }
}
