using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZenbeNo.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Fire-and-forget helper: faults are logged by message only, so stack traces are lost;
        /// success and cancellation are ignored. Returns the task it was given.
        /// </summary>
        public static Task LogExceptions(this Task task)
        {
            task.ContinueWith(t => {
                // Flatten unwraps nested AggregateExceptions so each underlying error gets its own
                // log line.
                foreach (var ex in t.Exception.Flatten().InnerExceptions)
                {
                    PluginContext.Log.Error(ex.Message);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
            return task;
        }

        /// <summary>
        /// The first maxLength characters of the string.
        /// </summary>
        public static string ToShortString(this string str, int maxLength)
        {
            return str == null || str.Length <= maxLength ? str : str.Substring(0, maxLength);
        }

        /// <summary>
        /// The innermost exception of the chain.
        /// </summary>
        public static Exception GetInnerException(this Exception ex)
        {
            while (ex?.InnerException != null)
                ex = ex.InnerException;
            return ex;
        }

        public static bool IsSuccess(this HttpStatusCode code) => (int)code >= 200 && (int)code < 300;

        public static bool IsClientError(this HttpStatusCode code) => (int)code >= 400 && (int)code < 500;

        public static string FormatWith(this string format, params object[] args) => string.Format(format, args);

        public static bool IsNullOrEmpty<T>(this ICollection<T> collection) => collection == null || collection.Count == 0;
    }
}
