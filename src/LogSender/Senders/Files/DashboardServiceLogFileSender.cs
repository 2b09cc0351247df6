/*
 * Uploads log files for a request as one zip archive, posted as a multipart form. Each public
 * overload checks its arguments and builds the upload address by joining the configured service
 * URL with the request id. It names the archive from the request's crmId and the requested date,
 * packs the entries through ZipArchiveCreator and posts the result. Success means an exact 200
 * status, and the response body text is returned either way. The two overloads differ only in
 * input form: stream factories or ready byte arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.Models;

namespace Resto.Front.Api.ZenbeNo.LogSender.Senders.Files
{
    internal class DashboardServiceLogFileSender : DashboardServiceLogSenderBase, ILogFileSender
    {
        /// <summary>
        /// Entries arrive as functions that produce a stream, each paired with a file name; all
        /// argument checks run before any archive work.
        /// </summary>
        public async Task<LogSendResult> SendFilesByRequest(IEnumerable<(Func<Stream> stream, string fileName)> streams, Request request, GetLogFilesFromPluginRequestData requestData)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (streams == null)
            {
                throw new ArgumentNullException(nameof(streams));
            }
        
            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            // The null-conditional accepts missing serviceOptions, which then fails the empty-URL
            // check below with ArgumentException.
            var url = requestData.serviceOptions?.url;
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            // The request id becomes the last path segment of the upload address.
            var uploadUri = UriHelper.CombineUri(url, request.id.ToString());
            // For crmId 42 this gives Logs_from_CrmId:42_ followed by the date as year-month-day,
            // then .zip.
            var archiveName = string.Format(STRING_FORMAT_ARCHIVE_NAME, request.crmId, requestData.date.ToString("yyyy-MM-dd")) + ".zip";
            var zipStream = ZipArchiveCreator.CreateStream(streams);
            var response = await SendDataAsFileToUriAsync(zipStream, archiveName, uploadUri);
            var responseStr = await response.Content.ReadAsStringAsync();
            // Any status other than 200, including other 2xx codes, counts as failure, and the
            // body is returned in both cases.
            return new LogSendResult(response.StatusCode == HttpStatusCode.OK, responseStr);
        }

        public async Task<LogSendResult> SendFilesByRequest(IEnumerable<(byte[] stream, string fileName)> streams, Request request, GetLogFilesFromPluginRequestData requestData)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            if (streams == null)
            {
                throw new ArgumentNullException(nameof(streams));
            }
            
            if (requestData == null)
            {
                throw new ArgumentNullException(nameof(requestData));
            }

            var url = requestData.serviceOptions?.url;
            if (string.IsNullOrEmpty(url))
            {
                throw new ArgumentException("Url to download log is not defined");
            }

            var uploadUri = UriHelper.CombineUri(url, request.id.ToString());
            var archiveName = string.Format(STRING_FORMAT_ARCHIVE_NAME, request.crmId, requestData.date.ToString("yyyy-MM-dd")) + ".zip";
            var zipData = ZipArchiveCreator.Create(streams);
            // An empty archive is reported as a failure without any network call; the stream
            // overload has no such check.
            if (zipData.Length == 0)
            {
                return new LogSendResult(false, "No data to send");
            }
            var response = await SendDataAsFileToUriAsync(zipData, archiveName, uploadUri);
            var responseStr = await response.Content.ReadAsStringAsync();
            return new LogSendResult(response.StatusCode == HttpStatusCode.OK, responseStr);
        }

        /// <summary>
        /// Each call creates and disposes its own HttpClient. PostAsync buffers the response body
        /// by default, so the caller can still read Content after these using blocks close.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataAsFileToUriAsync(byte[] data, string fileName, Uri uploadUri)
        {
            using (var memoryStream = new MemoryStream(data))
            {
                using (var httpClient = new HttpClient())
                {
                    using (var formData = new MultipartFormDataContent())
                    {
                        var fileContent = new StreamContent(memoryStream);
                        fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                        // The form part is named file and uses the archive name as its file name.
                        formData.Add(fileContent, "file", fileName);
                        return await httpClient.PostAsync(uploadUri, formData);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same form layout as the byte-array variant, but sends the given stream as it
        /// is, starting from its current position.
        /// </summary>
        private async Task<HttpResponseMessage> SendDataAsFileToUriAsync(Stream memoryStream, string fileName, Uri uploadUri)
        {
            using (var httpClient = new HttpClient())
            {
                using (var formData = new MultipartFormDataContent())
                {
                    var fileContent = new StreamContent(memoryStream);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                    formData.Add(fileContent, "file", fileName);
                    return await httpClient.PostAsync(uploadUri, formData);
                }
            }
        }
    }
}
