/*
 * Sends plugin log files to a Telegram chat through the Bot API, either as one ZIP archive or as
 * separate documents posted in batches of up to ten. SendFiles builds the caption and picks the
 * mode from the request's telegram options, and falls back to ZIP when none are given. Both paths
 * return a LogSendResult holding the server's reply text. Files are pulled through the supplied
 * stream factories, so each is opened only when its archive entry or batch is built.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Resto.Front.Api.ZenbeNo.LogSender.Enums;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.Logger;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZenbeNo.LogSender.Senders.Files
{
    /// <summary>
    /// Класс, для обработки загрузки логов плагина в Telegram-канал с использованием Telegram Bot API.
    /// </summary>
    /// <remarks>
    /// Задачи:
    /// - Получить потоки запрошенных логов.
    /// - Запаковать логи в ZIP-архив.
    /// - Отправить логи в Telegram-канал.
    /// </remarks>
    internal class TelegramLogFileSender : ILogFileSender
    {
        private const string CHAT_ID = "<CHAT_ID>";
        /// <summary>
        /// Expression-bodied, so the telegram_api_url setting is read again on every send rather
        /// than cached.
        /// </summary>
        private static string SEND_DOCUMENT_REQUEST_URI => Properties.Settings.Default.telegram_api_url + "/bot<BOT_TOKEN>/sendDocument";
        private static string SEND_MEDIA_GROUP_REQUEST_URI => Properties.Settings.Default.telegram_api_url + "/bot<BOT_TOKEN>/sendMediaGroup";

        /// <summary>
        /// {0} is the restaurant CRM id and {1} is the requested date as yyyy-MM-dd.
        /// </summary>
        private const string STRING_FORMAT_CAPTION = "Логи из ресторана с CRM_ID: {0} от {1}";

        private static readonly PluginLogger _logger = new PluginLogger(nameof(TelegramLogFileSender));
        /// <summary>
        /// Размер группы для группового отправки файлов в телеграм канал
        /// </summary>
        private const int BATCH_SIZE = 10;

        /// <summary>
        /// Written to the log at the start of each send to show which sender handled it.
        /// </summary>
        public string Name => "Telegram";

        /// <summary>
        /// Асинхронно отправляет запрошенные файлы в телеграм-канал
        /// </summary>
        /// <param name="streams">Запрошенные файлы</param>
        /// <param name="crmId">ИД CRM ресторана</param>
        /// <param name="requestData">Данные запроса</param>
        /// <param name="requestId">ИД запроса</param>
        /// <exception cref="ArgumentNullException">Параметр streams не может быть пустым</exception>
        /// <exception cref="NotSupportedException">Тип загрузки логов не поддерживается</exception>
        public async Task<LogSendResult> SendFiles(IEnumerable<(Func<Stream> getStream, string fileLogName)> streams, string crmId, GetLogFilesFromPluginRequestData requestData, Guid? requestId = null)
        {
            _logger.SignedInfo($"Sender: {Name}", nameof(SendFiles));

            // готовим объекты к запаковке-комировке для отпаки в телеграм канал

            if (streams == null)
                throw new ArgumentNullException(nameof(streams));

            // For crmId "42" and the date 2024-06-10, the date part of the caption is "2024-06-10"
            // and the archive is named "42_2024-06-10.zip".
            string caption = string.Format(STRING_FORMAT_CAPTION, crmId, requestData.date.ToString("yyyy-MM-dd"));

            // Missing telegram options or a missing load type select Zip.
            return (requestData.telegramOptions?.loadType ?? TelegramLogLoadTypes.Zip) switch
            {
                TelegramLogLoadTypes.Zip => await SendArchiveWithFiles(
                    ZipArchiveCreator.CreateStream(streams),
                    caption,
                    $"{crmId}_{requestData.date.ToString("yyyy-MM-dd")}.zip"),
                TelegramLogLoadTypes.FileList => await SendSeparateFiles(streams, caption),
                _ => throw new NotSupportedException($"Log download type {requestData.telegramOptions.loadType} not supported"),
            };
        }

        /// <summary>
        /// Posts the whole archive as one multipart form to sendDocument, with the chat id, the
        /// caption and one document part.
        /// </summary>
        private async Task<LogSendResult> SendArchiveWithFiles(Stream stream, string caption, string archiveName)
        {
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            // A new client is created per call and disposed when the method returns.
            using var client = new HttpClient();
            using var content = new MultipartFormDataContent();
            var url = SEND_DOCUMENT_REQUEST_URI;

            content.Add(new StringContent(CHAT_ID), "chat_id");
            content.Add(new StringContent(caption), "caption");
            // The third argument is the file name that the chat shows for the document.
            content.Add(new StreamContent(stream), "document", archiveName);

            var request = new HttpRequestMessage(HttpMethod.Post, url)
            {
                Content = content
            };

            var response = await client.SendAsync(request);

            string result = await response.Content.ReadAsStringAsync();

            // Success needs a success status code and a non-empty response body.
            return new LogSendResult(response.IsSuccessStatusCode && !string.IsNullOrEmpty(result), result);
        }

        /// <summary>
        /// Sends files in batches of BATCH_SIZE, one request per batch, and keeps going after a
        /// failed batch.
        /// </summary>
        private async Task<LogSendResult> SendSeparateFiles(IEnumerable<(Func<Stream> getStream, string fileLogName)> streams, string caption)
        {
            using var client = new HttpClient();

            // Batch k covers items k*10 through k*10+9 of the stream list.
            int batchNum = 0;
            // The reply to a batch that the server refused, if any.
            string failedResult = null;
            // Each file is copied into memory and its source stream is disposed at once; ToArray
            // forces this for the whole batch before the request is built.
            var batch = streams.Skip(batchNum * BATCH_SIZE).Take(BATCH_SIZE).Select(s =>
            {
                using var stream = s.getStream();
                var ms = new MemoryStream();
                stream.CopyTo(ms);
                ms.Seek(0, SeekOrigin.Begin);
                return (stream: ms, s.fileLogName);
            }).ToArray();

            // An empty input sends nothing and reports failure.
            if (batch.Length == 0)
                return new LogSendResult(false, "No data to send");

            while (batch.Length > 0)
            {
                using var content = new MultipartFormDataContent();
                string url = null;
                // A batch of one goes to sendDocument as a plain document with the caption, not as
                // a media group.
                if (batch.Length == 1)
                {
                    url = SEND_DOCUMENT_REQUEST_URI;
                    var file = batch.FirstOrDefault();

                    content.Add(new StringContent(CHAT_ID), "chat_id");
                    content.Add(new StringContent(caption), "caption");
                    content.Add(new StreamContent(file.stream), "document", Path.GetFileName(file.fileLogName));
                }
                else
                {
                    url = SEND_MEDIA_GROUP_REQUEST_URI;
                    var mediaDocuments = new List<TelegramMediaDocument>(batch.Length);
                    for (int i = 0; i < batch.Length; i++)
                    {
                        (var stream, var name) = batch[i];
                        var fileName = Path.GetFileName(name);
                        // Only the last document in a group gets the caption, so the group shows
                        // it once.
                        mediaDocuments.Add(new TelegramMediaDocument(fileName, i == (batch.Length - 1) ? caption : string.Empty));

                        content.Add(new StreamContent(stream), fileName, fileName);
                    }

                    content.Add(new StringContent(CHAT_ID), "chat_id");
                    // The camel-case resolver turns Type, Media and Caption into the lower-case
                    // keys type, media and caption.
                    content.Add(new StringContent(JsonConvert.SerializeObject(mediaDocuments, new JsonSerializerSettings()
                    {
                        ContractResolver = new CamelCasePropertyNamesContractResolver()
                    })), "media");
                }

                var request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = content
                };

                var response = await client.SendAsync(request);

                string result = await response.Content.ReadAsStringAsync();
                // A failed batch does not stop the loop, and failedResult keeps the reply of the
                // most recent failed batch.
                if (!response.IsSuccessStatusCode)
                    failedResult = result;

                // A full batch means more files may follow, and a shorter one is the last. For
                // example, 23 files go as 10, 10 and 3; with 20 files the third fetch is empty and
                // the while test ends the loop.
                if (batch.Length >= BATCH_SIZE)
                {
                    batchNum++;
                    batch = streams.Skip(batchNum * BATCH_SIZE).Take(BATCH_SIZE).Select(s =>
                    {
                        using var stream = s.getStream();
                        var ms = new MemoryStream();
                        stream.CopyTo(ms);
                        ms.Seek(0, SeekOrigin.Begin);
                        return (stream: ms, s.fileLogName);
                    }).ToArray();
                }
                else
                {
                    break;
                }
            }

            // Success only when the server accepted every batch.
            return new LogSendResult(failedResult == null, failedResult);
        }

        /// <summary>
        /// One entry of the media JSON array sent with sendMediaGroup.
        /// </summary>
        public class TelegramMediaDocument
        {
            public string Type { get; private set; } = "document";
            public TelegramMediaDocument(string fileName, string caption)
            {
                Media = "attach://" + fileName;
                Caption = caption;
            }

            public string Media { get; private set; }
            public string Caption { get; private set; }
        }
    }
}
