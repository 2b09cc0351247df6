/*
 * Shared base of both service senders; both report the name "Service", which SendLogFilesToSender
 * also uses as its fallback.
 */
using System.Collections.Concurrent;
using System.Net.Http;

using Resto.Front.Api.ZenbeNo.LogSender.Models;
using Resto.Front.Api.ZenbeNo.LogSender.Senders.Files;

namespace Resto.Front.Api.ZenbeNo.LogSender
{
    internal class ServiceLogSenderBase : ILogSender
    {
        public string Name => "Service";
        protected const string STRING_FORMAT_ARCHIVE_NAME = "Logs_from_CrmId:{0}_{1}";
    }
}
