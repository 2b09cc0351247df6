/*
 * Looks up dine-in orders by order id, table id or both, and returns them converted for the
 * client. Request data is checked in a fixed order: at least one id must be present, each present
 * id must parse as a Guid, an order id must exist and belong to any given table, and a table id
 * must be known to the tables manager. The first failed check returns its error code. With an
 * order id, exactly that order is returned and the status filter is ignored; with only a table id,
 * the table's orders are filtered by reservation state and requested statuses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class GetOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly string crmId;
        private readonly OrdersTablesManager ordersTablesManager;
        private readonly PendingPrepayManager pendingPrepayManager;

        public GetOrderCommandHandler(OrdersTablesManager ordersTablesManager, PendingPrepayManager pendingPrepayManager, string crmId)
        {
            this.crmId = crmId;
            this.ordersTablesManager = ordersTablesManager;
            this.pendingPrepayManager = pendingPrepayManager;
        }

        private static readonly PluginLogger _logger = new PluginLogger("GetOrderCommandHandler");

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            try
            {
                _logger.Info("Try to parse request data", nameof(Handle));
                var tableIdString = request.data.GetValue("tableId")?.ToString();
                var orderIdString = request.data.GetValue("orderId")?.ToString();
                // Status may be omitted, and then only new orders match. An empty array is not
                // null, so the list stays empty and no table order matches.
                var statuses = request.data.GetValue("status")?.Select(x => x?.ToString()).ToList();
                if (statuses == null)
                {
                    statuses = new List<string>();
                    statuses.Add("new");
                }

                // Matching ignores case, and an unknown or null entry falls back to New, e.g.
                // ["Bill", "paid"] matches Bill and New. The mapping is a deferred query, re-run
                // for each Contains check below.
                var orderStatuses = statuses.Select(x => x?.ToLowerInvariant() switch
                {
                    "new" => OrderStatus.New,
                    "bill" => OrderStatus.Bill,
                    "deleted" => OrderStatus.Deleted,
                    "closed" => OrderStatus.Closed,
                    _ => OrderStatus.New,
                });

                _logger.Info("Checking values", nameof(Handle));
                var tableId = Guid.Empty;
                var orderId = Guid.Empty;
                // Having neither id is the only case in which no order can be named at all.
                if (string.IsNullOrEmpty(tableIdString) && string.IsNullOrEmpty(orderIdString))
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. No orderId or tableId was provided, cannot determine the order";
                    return result;
                }

                // An id sent as an empty string counts as absent, not as malformed.
                if (!string.IsNullOrEmpty(tableIdString) && !Guid.TryParse(tableIdString, out tableId))
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. Invalid format tableId={tableIdString}. It must be Guid";
                    return result;
                }

                if (!string.IsNullOrEmpty(orderIdString) && !Guid.TryParse(orderIdString, out orderId))
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. Invalid format orderId={orderIdString}. It must be Guid";
                    return result;
                }

                if (orderId != Guid.Empty)
                {
                    _logger.Info($"Get order by id '{orderId}'", nameof(Handle));
                    var order = PluginContext.Operations.TryGetOrderById(orderId);
                    _logger.Info($"Get order by id '{orderId}' done", nameof(Handle));
                    // A null from TryGetOrderById is reported as ORDER_NOT_FOUND rather than
                    // reaching the catch block.
                    if (order == null)
                    {
                        result.success = false;
                        result.errorCode = "ORDER_NOT_FOUND";
                        result.description = $"CrmId: {crmId} The order with ID={orderId} does not exist.";
                        return result;
                    }

                    // When both ids are given, the order must list that table, e.g. an order on
                    // tables A and B passes for B but fails for C.
                    if (tableId != Guid.Empty && !order.Tables.Any(x => x.Id == tableId))
                    {
                        result.success = false;
                        result.errorCode = "INVALID_INPUT";
                        result.description = $"CrmId: {crmId} Order {orderId} does not match table {tableId}.";
                        return result;
                    }
                }

                // Checked after the order checks, so a bad order id is reported before an unknown
                // table.
                if (tableId != Guid.Empty && !ordersTablesManager.Tables.Contains(tableId))
                {
                    result.success = false;
                    result.errorCode = "TABLE_NOT_FOUND";
                    result.description = $"CrmId: {crmId} The table with ID={tableId} does not exist.";
                    return result;
                }

                _logger.Info($"Get orders by tableId '{tableId}'", nameof(Handle));

                // Runs even when only an order id was given, with tableId still Guid.Empty. An
                // order with a reservation is kept only once that reservation has started, so
                // upcoming reservations are left out.
                var nonDeletedTableOrders = ordersTablesManager.GetAllOrdersForTable(tableId)
                        .Where(x => x.Reserve == null || x.Reserve.Status == ReserveStatus.Started)
                        .ToList();

                // With an order id the order is fetched again and used whatever its status or
                // reservation; the status filter applies only to table lookups.
                var orders = orderId == Guid.Empty
                    ? nonDeletedTableOrders.Where(x => orderStatuses.Contains(x.Status)).ToList()
                    : new List<IOrder> { PluginContext.Operations.GetOrderById(orderId) };

                _logger.Info($"Get orders by tableId '{tableId}' done", nameof(Handle));
                result.success = true;
                result.description = "Success";
                // Where and Select are deferred, so orders are converted only when data is
                // enumerated, after this method returns. A delivery order asked for by id gives an
                // empty list with success.
                result.data = new
                {
                    orders = orders
                        .Where(x => x is not IDeliveryOrder)
                        .Select(
                            x => OrderConverter.ConvertToOrder(x, pendingPrepayManager: pendingPrepayManager)),
                    crmId
                };
                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling GetOrder command", ex, nameof(Handle));
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {request.crmId}. {ex.Message}",
                    errorCode = "INTERNAL_ERROR"
                };
            }
        }

        private bool IsOrderWaitingForPrepay(Guid orderId)
        {
            return pendingPrepayManager.IsWaitingForPrepay(orderId);
        }
    }
}
