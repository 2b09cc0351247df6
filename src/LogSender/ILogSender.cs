using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

using Resto.Front.Api.ZenbeNo.LogSender.Models;

namespace Resto.Front.Api.ZenbeNo.LogSender
{
    /// <summary>
    /// Получатель логов; Name выбирает его в запросе (без учёта регистра)
    /// </summary>
    internal interface ILogSender
    {
        string Name { get; }
    }

    /// <summary>
    /// Отправляет файлы логов
    /// </summary>
    internal interface ILogFileSender : ILogSender
    {
        Task<LogSendResult> SendFiles(IEnumerable<(Func<Stream> getStream, string fileLogName)> streams, string crmId, GetLogFilesFromPluginRequestData requestData, Guid? requestId = null);
    }

    /// <summary>
    /// Отправляет текст из логов
    /// </summary>
    internal interface ILogTextSender : ILogSender
    {
        Task<LogSendResult> SendTextByRequest(MemoryStream stream, Guid requestId, GetLogTextFromPluginRequestData requestData);
    }
}
