/*
 * Uploads requested log files to a URL taken from the request as one multipart PUT, and reports
 * success only for HTTP 200. The caller's stream factories are passed to
 * ZipArchiveCreator.CreateStream. The resulting stream is sent under an archive name built from
 * the crm id and the requested day.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;

using Resto.Front.Api.ZenbeNo.LogSender.Enums;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.LogSender.Senders.Files;
using Resto.Front.Api.ZenbeNo.LogSender.Senders.Text;

using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo.LogSender.Senders.Files
{
    /// <summary>
    /// Отправяет файлы в СП через сервис backstage api
    /// </summary>
    internal class ServiceLogFileSender : ServiceLogSenderBase, ILogFileSender
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(ServiceLogFileSender));

        public async Task<LogSendResult> SendFiles(IEnumerable<(Func<Stream>, string)> streams, string crmId, GetLogFilesFromPluginRequestData requestData, Guid? requestId = null)
        {
            _logger.SignedInfo($"Sender: {Name}");

            if (streams == null)
                throw new ArgumentNullException(nameof(streams));
            if (requestData == null)
                throw new ArgumentNullException(nameof(requestData));
            
            var url = requestData.serviceOptions?.url;
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url to download log is not defined");
            }
            
            // Without a request id the URL is used as is; with one, the id is appended via
            // UriHelper.CombineUri.
            var uri = requestId == null ? new Uri(url) : UriHelper.CombineUri(url, requestId.Value.ToString());
            
            // The name follows STRING_FORMAT_ARCHIVE_NAME: crm id 42 gives "Logs_from_CrmId:42_",
            // then the day as yyyy-MM-dd, then ".zip".
            var fileName = string.Format(STRING_FORMAT_ARCHIVE_NAME, crmId, requestData.date.ToString("yyyy-MM-dd")) + ".zip";
            var fileStream = ZipArchiveCreator.CreateStream(streams);

            var response = await SendDataAsFileToUriAsync(fileStream, fileName, uri);
            var responseString = await response.Content.ReadAsStringAsync();
            _logger.SignedInfo($"Result: ({response.StatusCode.ToString()}) {responseString}");

            // Any status other than 200, including other 2xx codes, counts as a failed send. The
            // text returned is what the provider writes to its log.
            return new LogSendResult(response.StatusCode == System.Net.HttpStatusCode.OK,
                $"StatusCode: {response.StatusCode.ToString()}. {responseString}");
        }

        private async Task<HttpResponseMessage> SendDataAsFileToUriAsync(Stream memoryStream, string fileName, Uri uploadUri)
        {
            _logger.SignedInfo($"Start sending log file '{fileName}' to: {uploadUri}");
            
            // Disposing the form data also disposes the stream content and the stream inside it,
            // so that stream cannot be reused after this call.
            using (var httpClient = new HttpClient())
            using (var formData = new MultipartFormDataContent())
            {
                var streamContent = new StreamContent(memoryStream);
                streamContent.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");

                // The archive is sent in a form field named "file".
                formData.Add(streamContent, "file", fileName);

                return await httpClient.PutAsync(uploadUri, formData);
            }
        }
    }
}
