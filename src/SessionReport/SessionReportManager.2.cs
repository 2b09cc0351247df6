/*
 * Builds a summary of closed orders when the cafe session closes and sends it to the payment
 * service. The constructor reads the organization, CRM and terminal identifiers once and
 * subscribes to the session-closing notification. The handler builds a SessionReport from the last
 * cafe session and its orders, wraps it in a SessionReportRequest with those identifiers, and
 * sends it on a background task. Dispose releases the client and the subscription.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.SessionReport.Models;

namespace Resto.Front.Api.ZenbeNo.SessionReport
{
    internal class SessionReportManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(SessionReportManager));

        /// <summary>
        /// Subscriptions are kept in a stack so that Dispose releases them in reverse order of
        /// creation.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        private readonly IPaymentType pluginPaymentType;
        private readonly SessionReportClient client;

        private readonly string organizationId;
        private readonly string crmId;
        private readonly string terminalId;

        public SessionReportManager(Resto.Front.Api.ZenbeNo.Setting.IPaymentServiceAddressProvider serviceAddressProvider, IPaymentType pluginPaymentType)
        {
            this.pluginPaymentType = pluginPaymentType;
            client = new SessionReportClient(serviceAddressProvider);

            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            // Unlike the two lines above, this call has no null check, so a missing terminals
            // group throws from the constructor.
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(OnCafeSessionClosing));
        }

        private void OnCafeSessionClosing(
            (IReceiptPrinter, Resto.Front.Api.UI.IViewManager) tuple)
        {
            CreateAndSendReport();
        }

        private void CreateAndSendReport()
        {
            try
            {
                // The last session returned is treated as the one that is closing. A null or empty
                // list logs an error and sends nothing.
                var cafeSession = PluginContext.Operations.GetCafeSessions()?.LastOrDefault();
                if (cafeSession == default)
                {
                    _logger.SignedError("Can't create report for cafe session. Session not exist");
                    return;
                }

                // CloseTime is the local time at which the report is built, not a time taken from
                // the session. It sets the upper bound for which orders are counted.
                var report = new Models.SessionReport
                {
                    ReportId = Guid.NewGuid(),
                    OpenTime = cafeSession.OpenTime,
                    SessionId = cafeSession.Id,
                    SessionNumber = cafeSession.Number,
                    CloseTime = DateTime.Now
                };

                _logger.SignedInfo($"Open new report '{report.ReportId}' for session '{report.SessionId}' (opened at: {report.OpenTime})");

                AddSessionOrdersToReport(report);

                var request = new SessionReportRequest(report)
                {
                    id = Guid.NewGuid(),
                    crmId = crmId,
                    organizationId = organizationId,
                    terminalId = terminalId
                };

                // The send is not awaited, so the session-closing handler returns at once.
                // SendReport logs its own send errors.
                Task.Run(() =>
                {
                    SendReport(request);
                });
            }
            catch (Exception e)
            {
                _logger.SignedError("Error on create and send report to server", e);
            }
        }

        private void AddSessionOrdersToReport(Models.SessionReport report)
        {
            // An order counts only if it closed after the session opened and no later than the
            // report's CloseTime. For example, with OpenTime 09:00 and CloseTime 23:00, an order
            // closed exactly at 09:00 is left out and one closed at 23:00 is included.
            var orders = PluginContext.Operations.GetOrders().Where(o => o.Status == OrderStatus.Closed
                && o.CloseTime > report.OpenTime && o.CloseTime <= report.CloseTime).ToList();

            _logger.SignedInfo($"Add {orders.Count} orders to report '{report.ReportId}' for session '{report.SessionId}'");

            foreach (var order in orders)
            {
                var paymentsReport = order.Payments.Select(s => new SessionOrderPaymentTypeReport()
                {
                    Sum = s.Sum,
                    Status = s.Status,
                    Type = s.Type.Name
                }).ToList();

                // Payments are matched to the plugin payment type by name. With no plugin payment
                // type, no payment matches and TypeSum stays zero.
                var obdatecPayments = pluginPaymentType == default
                    ? new List<SessionOrderPaymentTypeReport>()
                    : paymentsReport.Where(op => op.Type == pluginPaymentType.Name).ToList();


                // Only processed payments add to the plugin sum. Given a processed 500 and a 300
                // in another status, the sum is 500.
                var obdatecSum = obdatecPayments.Sum(p => p.Status == PaymentStatus.Processed ? p.Sum : decimal.Zero);

                report.FullSum += order.FullSum;
                report.ResultSum += order.ResultSum;
                report.TypeSum += obdatecSum;

                report.OrdersCount += 1;
                // An order adds one to TypeOrdersCount no matter how many processed plugin
                // payments it has.
                report.TypeOrdersCount += obdatecPayments.Any(p => p.Status == PaymentStatus.Processed)
                    ? 1 : 0;

                report.Orders.Add(new SessionOrderReport()
                {
                    FullSum = order.FullSum,
                    OrderId = order.Id,
                    ResultSum = order.ResultSum,
                    TypeSum = obdatecSum,
                    Payments = paymentsReport
                });
            }
        }

        private void SendReport(SessionReportRequest request)
        {
            if (request == null)
            {
                throw new ArgumentNullException(nameof(request));
            }

            try
            {
                client.SendReport(request);
            }
            catch (Exception e)
            {
                _logger.SignedError($"Error on send report '{request.ReportId}' for session '{request.SessionId}' to server", e);
            }
        }

        /// <summary>
        /// The client is disposed first, then every subscription is popped and disposed until the
        /// stack is empty.
        /// </summary>
        public void Dispose()
        {
            client?.Dispose();
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
    }
}
