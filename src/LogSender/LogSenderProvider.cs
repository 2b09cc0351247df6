/*
 * Collects plugin and cash-server log files from the iiko CashServer Logs folder under
 * ApplicationData and hands them to every log sender found by reflection in the assembly. A file
 * request maps a day either to today's live .log file or to a dated .zip archive. It produces a
 * lazy sequence of stream factories, and each file sender enumerates that sequence on its own. A
 * text request instead gathers the lines whose timestamps fall in a minute window around a moment,
 * possibly across up to three days, into one MemoryStream. That stream is rewound and handed to
 * each text sender in turn. Both paths log each sender's result and throw when every sender
 * failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

using Newtonsoft.Json.Linq;

using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Enums;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo.LogSender
{
    /// <summary>
    /// Holds no state except the sender lists and folder path fixed at type initialization, so
    /// every public call sees the same set of senders.
    /// </summary>
    internal static class LogSenderProvider
    {
        /// <summary>
        /// These names are matched as substrings of file names by TryGetLogFilePath, not as exact
        /// names, so any file containing one of them and ending in the right extension can be
        /// picked.
        /// </summary>
        private const string PLUGIN_LOG_NAME = "ObdatecQrPayment";
        private const string CASH_SERVER_LOG_NAME = "cash-server";
        private const string API_LOG_NAME = "api";
        private const string ERROR_LOG_NAME = "error";

        private static readonly PluginLogger _logger = new PluginLogger("LogSenderProvider");
        /// <summary>
        /// Built once, when the class is first used. Each class among the assembly's ILogSender
        /// types that also implements ILogFileSender gets one instance from its parameterless
        /// constructor, and that instance serves every later request. A sender class without such a
        /// constructor makes Activator throw, and the type initializer fails with it.
        /// </summary>
        private static List<ILogFileSender> logFileSenders = LogSenderTypes()
            .Where(x => typeof(ILogFileSender).IsAssignableFrom(x) && x.IsClass)
            .Select(x => (ILogFileSender)Activator.CreateInstance(x)).ToList()
            ?? new List<ILogFileSender>();
        /// <summary>
        /// Same discovery for text senders; a class implementing both interfaces gets a separate
        /// instance in each list.
        /// </summary>
        private static List<ILogTextSender> logTextSenders = LogSenderTypes()
            .Where(x => typeof(ILogTextSender).IsAssignableFrom(x) && x.IsClass)
            .Select(x => (ILogTextSender)Activator.CreateInstance(x)).ToList()
            ?? new List<ILogTextSender>();

        /// <summary>
        /// The assembly's log senders. Where some of its types cannot be loaded (the WPF window
        /// without WPF), the senders among those that can.
        /// </summary>
        private static IEnumerable<Type> LogSenderTypes()
        {
            Type[] types;
            try
            {
                types = Assembly.GetExecutingAssembly().GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types holds null in the slots of types that failed to load, which the null test
                // below drops.
                types = e.Types;
            }
            return types.Where(x =>
            {
                // Checking assignability can itself load a dependent type, so a load failure there
                // excludes only that type instead of aborting the whole discovery.
                try
                {
                    return x != null && typeof(ILogSender).IsAssignableFrom(x);
                }
                catch (TypeLoadException)
                {
                    return false;
                }
            }).ToList();
        }

        /// <summary>
        /// Every request reads file names from this single folder only; subfolders are not
        /// searched.
        /// </summary>
        private static string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "iiko", "CashServer", "Logs");

        #region SendLogFilesByRequest
        /// <summary>
        /// Отправляет запрошенные логи всем валидным получателям
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static async Task SendLogFilesByRequest(WebSocketRequest request)
        {
            // A request with no data yields null here, which the overload below rejects with
            // ArgumentException.
            var requestData = request.data?.ToObject<GetLogFilesFromPluginRequestData>();
            await SendLogFilesByRequest(requestData, request.crmId, request.id);
        }

        /// <summary>
        /// Отправляет запрошенные логи всем валидным получателям
        /// </summary>
        /// <param name="requestData"></param>
        /// <param name="crmId"></param>
        /// <param name="requestId"></param>
        /// <returns></returns>
        public static async Task SendLogFilesByRequest(GetLogFilesFromPluginRequestData requestData, string crmId, Guid requestId)
        {
            if (requestData == null)
            {
                throw new ArgumentException("Data in request is empty");
            }

            // Today is taken once, so the live-file versus archive decision uses one fixed day for
            // the whole request.
            var today = DateTime.Today;
            // Nothing is opened yet. The result is a lazy iterator, and every sender that
            // enumerates it rescans the folder and reopens the files itself.
            var streams = GetFilesStreamsToSend(requestData, today);
            await SendFilesToSenders(streams, crmId, requestId, requestData);
        }

        /// <summary>
        /// Отправляет запрошенные логи всем валидным получателям
        /// </summary>
        /// <returns></returns>
        public static async Task<LogSendResult> SendLogFilesToSender(GetLogFilesFromPluginRequestData requestData, string crmId, Guid? requestId, string senderName)
        {
            if (requestData == null)
            {
                throw new ArgumentException("Data in request is empty");
            }

            var today = DateTime.Today;
            var lowerSenderName = senderName.ToLower();
            // Matching is case-insensitive. An unknown name falls back to the sender named
            // "service", the name ServiceLogSenderBase gives, so "SERVICE" and "foo" both end up
            // at that sender.
            var sender = logFileSenders.FirstOrDefault(s => s.Name.ToLower() == lowerSenderName) ?? logFileSenders.FirstOrDefault(s => s.Name.ToLower() == "service");
            var streams = GetFilesStreamsToSend(requestData, today);
            return await sender.SendFiles(streams, crmId, requestData, requestId);
        }

        /// <summary>
        /// Yields one stream factory and display name per found file; for an archive only its first
        /// entry is offered. The archive stays open only while the iterator is paused on that
        /// yield, so a consumer must call the factory before moving on to the next item. A plain
        /// .log file is opened with FileShare.ReadWrite, so it can be read while another process
        /// still has it open for writing.
        /// </summary>
        private static IEnumerable<(Func<Stream>, string)> GetFilesStreamsToSend(GetLogFilesFromPluginRequestData requestData, DateTime today)
        {
            foreach ((string fileLogPath, bool isArchive) fileToSend in GetFilePathsToSend(requestData, today))
            {
                if (fileToSend.isArchive)
                {
                    using (ZipArchive logZip = ZipFile.OpenRead(fileToSend.fileLogPath))
                    {
                        var logZipEntry = logZip.Entries.FirstOrDefault();
                        if (logZipEntry != null)
                        {
                            yield return (() => logZipEntry.Open(), logZipEntry.Name);
                        }
                    }
                    // An archive never falls through to the plain-file branch, even when it has no
                    // entries.
                    continue;
                }

                yield return (() => File.Open(fileToSend.fileLogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite), Path.GetFileName(fileToSend.fileLogPath));
            }
        }

        /// <summary>
        /// Resolves the request to (path, isArchive) pairs: first the explicitly named logs, then
        /// the logs selected by type flags. A file matched by both groups is yielded twice.
        /// </summary>
        private static IEnumerable<(string path, bool isArchive)> GetFilePathsToSend(GetLogFilesFromPluginRequestData requestData, DateTime today)
        {
            var requestedDate = requestData.date;
            // None is treated as a plugin-only request, so a request without flags still returns
            // the plugin log.
            var logRequestTypes = requestData.logTypes == LogRequestTypes.None ? LogRequestTypes.Plugin : requestData.logTypes;
            var passedNames = requestData.logNames;
            var files = Directory.GetFiles(logFolder);

            // The time of day is dropped so the comparison with today is by day only.
            requestedDate = requestedDate.Date;
            // Today maps to the unprefixed live .log file. Any other day, past or future, maps to
            // a zip whose name starts with that day as yyyy-MM-dd followed by a hyphen.
            var datePrefix = requestedDate == today ? string.Empty : requestedDate.ToString("yyyy-MM-dd") + "-";
            var isArchive = requestedDate != today;
            var extension = isArchive ? ".zip" : ".log";

            // requestedNames
            if (passedNames != null && passedNames.Any())
            {
                // Distinct removes repeated names, but two different names can still resolve to
                // the same file. A name with no matching file is skipped without error.
                foreach (var name in passedNames.Distinct())
                {
                    if (TryGetLogFilePath(files, datePrefix, name, extension, out var filePath))
                    {
                        yield return (filePath, isArchive);
                    }
                }
            }

            // Logs by types
            if (logRequestTypes.HasFlag(LogRequestTypes.Plugin) && TryGetLogFilePath(files, datePrefix, PLUGIN_LOG_NAME, extension, out var pluginFilePath))
            {
                yield return (pluginFilePath, isArchive);
            }
            if (logRequestTypes.HasFlag(LogRequestTypes.CashServer) && TryGetLogFilePath(files, datePrefix, CASH_SERVER_LOG_NAME, extension, out var cashFilePath))
            {
                yield return (cashFilePath, isArchive);
            }
            // For Api and Error the searched name already contains the extension, e.g. "api.zip"
            // for an archived day, so a file must contain that whole text rather than just "api".
            if (logRequestTypes.HasFlag(LogRequestTypes.Api) && TryGetLogFilePath(files, datePrefix, API_LOG_NAME + extension, extension, out var apiFilePath))
            {
                yield return (apiFilePath, isArchive);
            }
            if (logRequestTypes.HasFlag(LogRequestTypes.Error) && TryGetLogFilePath(files, datePrefix, ERROR_LOG_NAME + extension, extension, out var errorFilePath))
            {
                yield return (errorFilePath, isArchive);
            }
        }

        /// <summary>
        /// Отправка файлов всем экземплярам LogFileSender
        /// </summary>
        /// <param name="fs">Файлы для отправки</param>
        /// <param name="crmId">id кассы</param>
        /// <param name="requestId">id запроса</param>
        /// <param name="requestData">Данные запроса логов</param>
        /// <returns></returns>
        private static async Task SendFilesToSenders(IEnumerable<(Func<Stream>, string)> fs, string crmId, Guid requestId, GetLogFilesFromPluginRequestData requestData)
        {
            // Only null is rejected. An empty sequence still goes to every sender, and each sender
            // decides what to do with no files.
            if (fs == null)
                throw new ArgumentNullException(nameof(fs));

            // senders counts every attempt, including ones that threw, so the logged ratio is
            // successes over all senders tried.
            var senders = 0;
            var successSend = 0;

            // Senders run one after another, not in parallel. Each enumerates fs again and so gets
            // freshly opened streams.
            foreach (var sender in logFileSenders)
            {
                LogSendResult result = null;

                try
                {
                    senders++;
                    result = await sender.SendFiles(fs, crmId, requestData, requestId);

                    _logger.SignedInfo($"Send log to '{sender.Name}' {(result?.Success == true ? "Success" : "Failed")}. Description: {result?.Data ?? "<NULL>"}", "SendFilesToSenders");

                    if(result.Success)
                        successSend++;
                }
                catch (Exception e)
                {
                    // An exception from one sender is logged and swallowed so the remaining
                    // senders still get their turn.
                    _logger.SignedError($"Send log to '{sender.Name}'. Failed", e, "SendFilesToSenders");
                }
            }

            // With no senders discovered the method returns quietly. Otherwise at least one
            // success is required: 0/2 throws ApplicationException, while 1/2 only logs.
            if (senders > 0)
            {
                _logger.SignedInfo($"Log request with id '{requestId}' finished with {successSend}/{senders} success sends", "SendFilesToSenders");
                if (successSend == 0)
                    throw new ApplicationException($"Log file not sended by any of {senders} senders");
            }
        }
        #endregion

        #region SendLogTextByRequest
        /// <summary>
        /// Отправляет запрошенные логи всем валидным получателям
        /// </summary>
        /// <param name="request"></param>
        /// <returns></returns>
        public static async Task SendLogTextByRequest(WebSocketRequest request)
        {
            // Null data becomes a null requestData, which the overload below rejects.
            var requestData = request.data?.ToObject<GetLogTextFromPluginRequestData>();
            await SendLogTextByRequest(requestData, request.crmId, request.id);
        }

        /// <summary>
        /// Отправляет запрошенные логи всем валидным получателям
        /// </summary>
        /// <param name="requestData"></param>
        /// <param name="crmId"></param>
        /// <param name="requestId"></param>
        /// <returns></returns>
        public static async Task SendLogTextByRequest(GetLogTextFromPluginRequestData requestData, string crmId, Guid requestId)
        {
            if (requestData == null)
            {
                throw new ArgumentException("Data in request is empty");
            }

            // The MemoryStream is built fully before any sender runs and is disposed only after
            // all of them have finished.
            using (var streamToSend = await GetTextStreamToSend(requestData))
            {
                await SendLogTextToSendersByRequest(streamToSend, requestData, crmId, requestId);
            }
        }

        /// <summary>
        /// Отправка файлов всем экземплярам LogTextSender
        /// </summary>
        /// <param name="stream">Строки лога для отправки</param>
        /// <param name="crmId">id кассы</param>
        /// <param name="requestId">id запроса</param>
        /// <param name="requestData">Данные запроса логов</param>
        /// <returns></returns>
        private static async Task SendLogTextToSendersByRequest(MemoryStream stream, GetLogTextFromPluginRequestData requestData, string crmId, Guid requestId)
        {
            // An empty stream is allowed here; the service text sender reports it as a failed send
            // without uploading.
            if (stream == null)
                throw new ArgumentNullException(nameof(stream));

            var senders = 0;
            var successSend = 0;

            foreach (var sender in logTextSenders)
            {
                LogSendResult result = null;

                try
                {
                    senders++;

                    // Rewound before each sender because the previous sender may have read it to
                    // the end.
                    stream.Position = 0;
                    result = await sender.SendTextByRequest(stream, requestId, requestData);

                    _logger.SignedInfo($"Send log text to '{sender.Name}' {(result?.Success == true ? "Success" : "Failed")}. Description: {result?.Data ?? "<NULL>"}", "SendLogTextToSendersByRequest");

                    if (result.Success)
                        successSend++;
                }
                catch (Exception e)
                {
                    _logger.SignedError($"Send log text to '{sender.Name}'. Failed", e, "SendLogTextToSendersByRequest");
                }
            }

            // Same rule as for files: no senders means a silent return, and all failures mean an
            // exception.
            if (senders > 0)
            {
                _logger.SignedInfo($"Log text request with id '{requestId}' finished with {successSend}/{senders} success sends", "SendLogTextToSendersByRequest");
                if (successSend == 0)
                    throw new ApplicationException($"Log text not sended by any of {senders} senders");
            }
        }

        /// <summary>
        /// The window spans interval minutes on both sides of datetime. For example, 00:10 with
        /// interval 30 gives 23:40 of the previous day to 00:40, so both days' logs are read.
        /// logName defaults to the plugin log and is matched as a substring.
        /// </summary>
        private static async Task<MemoryStream> GetTextStreamToSend(GetLogTextFromPluginRequestData requestData)
        {
            var today = DateTime.Today;
            var logName = requestData.logName ?? PLUGIN_LOG_NAME;
            var files = Directory.GetFiles(logFolder);
            var minDateTime = requestData.datetime.AddMinutes(-requestData.interval);
            var maxDateTime = requestData.datetime.AddMinutes(requestData.interval);
            var memoryStream = new MemoryStream();
            // Carried from file to file, so a run of lines without timestamps that continues
            // across a day boundary keeps being copied.
            var windowIsOpen = false;

            // Days come in ascending order, so lines are appended chronologically. A day whose
            // file is missing is skipped without error.
            foreach (var requestedDate in GetRequestedLogTextDates(requestData.datetime, minDateTime, maxDateTime))
            {
                var datePrefix = requestedDate == today ? string.Empty : requestedDate.ToString("yyyy-MM-dd") + "-";
                var isArchive = requestedDate != today;
                var extension = isArchive ? ".zip" : ".log";
                if (TryGetLogFilePath(files, datePrefix, logName, extension, out var logFilePath))
                {
                    windowIsOpen = await AppendFileLogTextToStream(logFilePath, isArchive, minDateTime, maxDateTime, memoryStream, windowIsOpen);
                }
            }

            memoryStream.Position = 0;
            return memoryStream;
        }

        /// <summary>
        /// Yields at most three days, each once: the window start's day, the requested day and the
        /// window end's day. A window longer than a day still yields only these three, not the days
        /// in between.
        /// </summary>
        private static IEnumerable<DateTime> GetRequestedLogTextDates(DateTime requestedDateTime, DateTime minDateTime, DateTime maxDateTime)
        {
            var requestedDate = requestedDateTime.Date;
            var minDate = minDateTime.Date;
            var maxDate = maxDateTime.Date;

            if (minDate < requestedDate)
                yield return minDate;

            yield return requestedDate;

            if (maxDate > requestedDate)
                yield return maxDate.Date;
        }

        /// <summary>
        /// Добавляет записи из файла (или файла в архиве) в поток target, ограниченные timestamp'ами minTimestamp и maxTimestamp
        /// </summary>
        /// <param name="logFilePath"></param>
        /// <param name="isArchive"></param>
        /// <param name="minTimestamp"></param>
        /// <param name="maxTimestamp"></param>
        /// <param name="targetStream"></param>
        /// <param name="windowIsOpen"></param>
        /// <returns></returns>
        private static async Task<bool> AppendFileLogTextToStream(string logFilePath, bool isArchive, DateTime minTimestamp, DateTime maxTimestamp, MemoryStream targetStream, bool windowIsOpen)
        {
            if (targetStream == null)
                throw new ArgumentNullException(nameof(targetStream));

            // Only the first entry of an archive is read, the same rule as for file requests.
            if (isArchive)
            {
                using (ZipArchive logZip = ZipFile.OpenRead(logFilePath))
                {
                    var logZipEntry = logZip.Entries.FirstOrDefault();
                    if (logZipEntry != null)
                    {
                        using (var zipStream = logZipEntry.Open())
                        {
                            windowIsOpen = await CopyLogLinesWithCheckTimestamp(zipStream, targetStream, minTimestamp, maxTimestamp, windowIsOpen);
                        }
                    }
                }
            }
            else
            {
                // FileShare.ReadWrite allows reading a log that another process still holds open
                // for writing.
                using (var fs = File.Open(logFilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    windowIsOpen = await CopyLogLinesWithCheckTimestamp(fs, targetStream, minTimestamp, maxTimestamp, windowIsOpen);
                }
            }

            return windowIsOpen;
        }

        /// <summary>
        /// Copies the lines whose timestamps lie in [minTimestamp, maxTimestamp]. It returns
        /// whether the window is still open at the end of the source, and the next file receives
        /// that as its starting state.
        /// </summary>
        private static async Task<bool> CopyLogLinesWithCheckTimestamp(Stream source, Stream target, DateTime minTimestamp, DateTime maxTimestamp, bool windowIsOpen)
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            if (target == null)
                throw new ArgumentNullException(nameof(target));

            // The reader disposes the source, but the writer is created with leaveOpen, so the
            // MemoryStream survives for the next file and for the senders. UTF-8 without a byte
            // order mark keeps chunks from several files from putting BOMs in the middle of the
            // stream.
            using (var sr = new StreamReader(source))
            using (var sw = new StreamWriter(target, new System.Text.UTF8Encoding(false), 1024, true))
            {
                string line = null;
                while ((line = await sr.ReadLineAsync()) != null)
                {
                    // A line without a readable timestamp is skipped while the window is closed.
                    // While the window is open, the line goes on to the range checks below with
                    // whatever timestamp the parser produced.
                    if (!LogTextLineParser.TryGetTimestamp(line, out var timestamp)
                        && !windowIsOpen)
                        continue;

                    // The first line past the window end stops reading the whole file. This relies
                    // on lines being in time order; later lines of the file are never looked at.
                    if (timestamp > maxTimestamp)
                    {
                        windowIsOpen = false;
                        break;
                    }

                    // Lines before the window are skipped but leave windowIsOpen as it was.
                    if (timestamp < minTimestamp)
                        continue;

                    // A line reaching this point is inside the window, so following lines without
                    // timestamps are kept with it.
                    windowIsOpen = true;
                    await sw.WriteLineAsync(line);
                }
            }

            return windowIsOpen;
        }
        #endregion

        /// <summary>
        /// Returns the first file in the array whose name contains fileName and ends with
        /// extension; with a non-empty prefix the name must also start with it. Among several
        /// matches, the winner depends on the order Directory.GetFiles returned them in. All checks
        /// are case-sensitive.
        /// </summary>
        private static bool TryGetLogFilePath(string[] files, string prefix, string fileName, string extension, out string logFilePath)
        {
            string filePath = null;

            if (string.IsNullOrEmpty(prefix))
            {
                filePath = files.FirstOrDefault(x =>
                {
                    var file = Path.GetFileName(x);
                    return file.Contains(fileName) && file.EndsWith(extension);
                });
            }
            else
            {
                filePath = files.FirstOrDefault(x =>
                {
                    var file = Path.GetFileName(x);
                    return file.StartsWith(prefix) && file.Contains(fileName) && file.EndsWith(extension);
                });
            }

            logFilePath = filePath;
            return filePath != null;
        }
    }
}
