/*
 * Shared base for the dashboard log senders, supplying a common sender name and the archive-name
 * format.
 */
namespace Resto.Front.Api.ZenbeNo.LogSender
{
    internal class DashboardServiceLogSenderBase : ILogSender
    {
        protected const string STRING_FORMAT_ARCHIVE_NAME = "Logs_from_CrmId:{0}_{1}";
        public string Name => "DashboardService";
    }
}
