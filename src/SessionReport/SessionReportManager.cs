/*
 * When the cafe session is closing, builds a report of the orders closed during the latest session
 * and sends it in the background, unless the connect_to_socket setting is off. The report totals
 * all payments and, separately, the approved payments made with the plugin's payment type. The ids
 * are read once in the constructor and attached to each request.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Properties;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.SessionReport.Models;

namespace Resto.Front.Api.ZenbeNo.SessionReport
{
    #region Using alias
    using IEntity = Resto.Front.Api.Data.Common.IEntity;
    using IOrder = Resto.Front.Api.Data.Orders.IOrder;
    #endregion

    internal class SessionReportManager : IDisposable
    {
        #region Fields
        /// <summary>
        /// May be null, in which case TypeSum and TypeOrdersCount stay 0 for every order.
        /// </summary>
        private readonly Data.Payments.IPaymentType pluginPaymentType;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(SessionReportManager));

        private readonly SessionReportClient client;

        private readonly string organizationId;

        private readonly string crmId;

        private readonly string terminalId;

        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();
        #endregion Fields

        public SessionReportManager(IPaymentServiceAddressProvider serviceAddressProvider, Data.Payments.IPaymentType pluginPaymentType)
        {
            this.pluginPaymentType = pluginPaymentType;
            client = new SessionReportClient(serviceAddressProvider);

            organizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
            crmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
            terminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();

            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(OnCafeSessionClosing));
        }

        private void OnCafeSessionClosing(
            (UI.IReceiptPrinter printer, UI.IViewManager viewManager) data)
        {
            CreateAndSendReport();
        }

        private void CreateAndSendReport()
        {
            // When the setting is off, no report is built or sent.
            if (!Settings.Default.connect_to_socket) return;

            try
            {
                // The last session returned is treated as the one closing; the null-conditional
                // covers a null list.
                var cafeSession = PluginContext.Operations
                                               .GetCafeSessions()
                                               ?.LastOrDefault();

                if (cafeSession == null)
                {
                    _logger.Error($"Can't create report for cafe session. Session not exist");
                    return;
                }

                // CloseTime is local time now and serves as the upper bound of the order window.
                var report = new Models.SessionReport
                {
                    ReportId = Guid.NewGuid(),
                    OpenTime = cafeSession.OpenTime,
                    SessionId = cafeSession.Id,
                    SessionNumber = cafeSession.Number,
                    CloseTime = DateTime.Now
                };

                _logger.Info(
                    $"Open new report '{report.ReportId}' for session '{report.SessionId}' (opened at: {report.OpenTime})");

                AddSessionOrdersToReport(report);

                var request = new SessionReportRequest(report)
                {
                    id = Guid.NewGuid(),
                    crmId = crmId,
                    organizationId = organizationId,
                    terminalId = terminalId
                };

                // Runs in the background without being awaited, so closing the session is not held
                // up by the network. SendReport logs send failures instead of throwing.
                _ = Task.Run(() => SendReport(request));
            }
            catch (Exception e)
            {
                _logger.Error("Error on create and send report to server", e);
            }
        }

        private void AddSessionOrdersToReport(Models.SessionReport report)
        {
            // Keeps closed orders whose close time falls after the session opened and no later
            // than CloseTime; an order closed exactly at OpenTime is left out.
            var sessionOrders = PluginContext.Operations.GetOrders(false, false)
                 .Where(o => o.Status == OrderStatus.Closed &&
                             o.CloseTime > report.OpenTime &&
                             o.CloseTime <= report.CloseTime)
                 .ToList();

            _logger.Info(
                $"Add {sessionOrders.Count} orders to report '{report.ReportId}' for session '{report.SessionId}'");

            foreach (var order in sessionOrders)
            {
                var payments = order.Payments
                     .Select(s => new SessionOrderPaymentTypeReport
                     {
                         Sum = s.Sum,
                         Status = s.Status,
                         Type = s.Type.Name
                     })
                     .ToList();
                // Matches by payment-type name, so different types that share a name are counted
                // together.
                var pluginPayments = pluginPaymentType == null
                    ? new List<SessionOrderPaymentTypeReport>()
                    : payments.Where(op => op.Type == pluginPaymentType.Name).ToList();
                // Example: plugin-type payments of 300 approved and 200 with another status give a
                // typeSum of 300; the order adds 1 to TypeOrdersCount however many approved
                // payments it has.
                var typeSum = pluginPayments.Sum(p => p.Status == PaymentStatus.Approved ? p.Sum : 0);
                // FullSum, ResultSum and OrdersCount accumulate over all orders in the window,
                // whatever the payment type.
                report.FullSum += order.FullSum;
                report.ResultSum += order.ResultSum;
                report.TypeSum += typeSum;
                report.OrdersCount += 1;
                report.TypeOrdersCount += pluginPayments.Any(p => p.Status == PaymentStatus.Approved) ? 1 : 0;
                report.Orders.Add(new SessionOrderReport
                {
                    FullSum = order.FullSum,
                    OrderId = order.Id,
                    ResultSum = order.ResultSum,
                    TypeSum = typeSum,
                    Payments = payments
                });
            }
        }

        private void SendReport(SessionReportRequest request)
        {
            if (request == null) throw new ArgumentNullException(nameof(request));

            try
            {
                client.SendReport(request);
            }
            catch (Exception e)
            {
                _logger.Error($"Error on send report '{request.ReportId}' for session '{request.SessionId}' to server",
                              e);
            }
        }

        /// <summary>
        /// Disposing the subscription stops further session-closing events.
        /// </summary>
        public void Dispose()
        {
            client?.Dispose();
            while (subscriptions.Count > 0) subscriptions.Pop().Dispose();
        }
    }
}
