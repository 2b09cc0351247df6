using System.Threading.Tasks;

namespace Resto.Front.Api.ZenbeNo.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Fire-and-forget helper: faults are logged by message only, so stack traces are lost;
        /// success and cancellation are ignored.
        /// </summary>
        public static void LogExceptions(this Task task)
        {
            task.ContinueWith(t => {
                // Flatten unwraps nested AggregateExceptions so each underlying error gets its own
                // log line.
                foreach (var ex in t.Exception.Flatten().InnerExceptions)
                {
                    PluginContext.Log.Error(ex.Message);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
