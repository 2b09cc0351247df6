/*
 * Logging helpers that put the calling member's name in square brackets before each message. The
 * compiler fills that name in through CallerMemberName. If an empty caller is passed explicitly,
 * the bare message is logged instead. The warning overload that takes an exception appends the
 * exception's text to the message, while the error overload passes the exception to the log as a
 * separate argument.
 */
using System.Runtime.CompilerServices;

namespace Resto.Front.Api.ZenbeNo.Extensions
{
    internal static class PluginLogExtensions
    {
        public static void SignedInfo(this ILog log, string message, [CallerMemberName] string caller = "")
        {
            log.Info(string.IsNullOrEmpty(caller) ? message : $"[{caller}] {message}");
        }
        
        public static void SignedWarn(this ILog log, string message, [CallerMemberName] string caller = "")
        {
            log.Warn(string.IsNullOrEmpty(caller) ? message : $"[{caller}] {message}");
        }

        public static void SignedWarn(this ILog log, string message, System.Exception ex, [CallerMemberName] string caller = "")
        {
            log.Warn(string.IsNullOrEmpty(caller) ? message : $"[{caller}] {message}. {ex}");
        }
        
        /// <summary>
        /// Covers four cases, with or without a caller and with or without an exception; for
        /// example, caller Send and message failed give [Send] failed.
        /// </summary>
        public static void SignedError(this ILog log, string message, System.Exception ex = null, [CallerMemberName] string caller = "")
        {
            if (string.IsNullOrEmpty(caller))
            {
                if(ex == null)
                    log.Error(message);
                else
                    log.Error(message, ex);
                return;
            }
            if(ex == null)
                log.Error($"[{caller}] {message}");
            else
                log.Error($"[{caller}] {message}", ex);
        }
    }
}
