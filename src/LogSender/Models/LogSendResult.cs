/*
 * Carries the outcome of a send: a success flag plus the server reply or an error text for the
 * caller.
 */
namespace Resto.Front.Api.ZenbeNo.LogSender.Models
{
    /// <summary>
    /// Результат отправки логов
    /// </summary>
    internal class LogSendResult
    {
        public LogSendResult(bool success, string data)
        {
            Success = success;
            this.Data = data;
        }

        public bool Success { get; set; }

        public string Data { get; set; }
    }
}
