/*
 * Handles a begin-payment request by putting an order on hold for a number of seconds. The request
 * goes to the shared OrdersSessionsManager first. Then the order id and timeout are read from its
 * data, and the order is looked up and refused if it is closed, deleted or already held. Its
 * comment is changed next. The hold itself starts on a background task, so the reply is sent
 * without waiting for it.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;
using Resto.Front.Api.ZenbeNo.Properties;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class BeginPaymentCommandHandler:BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("BeginPaymentCommandHandler");
        /// <summary>
        /// CRM id of this handler, echoed in the reply descriptions and in the success data.
        /// </summary>
        private readonly string crmId;
        private readonly OrdersSessionsManager ordersSessionsManager;

        public BeginPaymentCommandHandler(OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.crmId = crmId;
            this.ordersSessionsManager = ordersSessionsManager;
        }
        
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            CommandHandleResult result = new CommandHandleResult();
            try
            {
                // If the manager refuses the request, its own result is returned as is and the
                // request data is not read further.
                if (!ordersSessionsManager.BlockOrderByRequest(request, crmId, out CommandHandleResult blockResult))
                {
                    return blockResult;
                }

                string orderIdString = request.data.GetValue("orderId")?.ToString();
                // A timeout in the request wins. Otherwise the paymentHoldTimeout setting is used,
                // unless it is zero or less, in which case DEFAULT_TIMEOUT_SECONDS is used. With
                // no request value and a setting of 300, duration is 300.
                string timeoutString = request.data.GetValue("timeout")?.ToString() ??
                                 (Settings.Default.paymentHoldTimeout <= 0
                                     ? PendingPrepayManager.DEFAULT_TIMEOUT_SECONDS.ToString()
                                     : Settings.Default.paymentHoldTimeout.ToString());
                // Text that is not an integer makes int.Parse throw, which the generic catch turns
                // into INTERNAL_ERROR. Only the setting is checked for zero or less; a request
                // value is used as given.
                int duration = int.Parse(timeoutString);

                if (string.IsNullOrEmpty(orderIdString))
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId} Missing required field 'orderId'";
                    return result;
                }
                if (!Guid.TryParse(orderIdString, out var orderId))
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. Invalid orderId={orderIdString}. Must be Guid";
                    return result;
                }

                var order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order == null)
                {
                    result.success = false;
                    result.errorCode = "ORDER_NOT_FOUND";
                    result.description = $"CrmId: {crmId} No such order {orderId}";
                    return result;
                }

                // For closed and deleted orders the block is released before the error is
                // returned.
                if (order.Status == Data.Orders.OrderStatus.Closed)
                {
                    ordersSessionsManager.UnblockOrder(order.Id);
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Order with id {orderId} is closed";
                    result.errorCode = "CLOSED";
                    return result;
                }

                if (order.Status == Data.Orders.OrderStatus.Deleted)
                {
                    ordersSessionsManager.UnblockOrder(order.Id);
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Order with id {orderId} is deleted";
                    result.errorCode = "ORDER_DELETED";
                    return result;
                }

                // An existing session means a hold is already running, so this request fails and
                // leaves that hold as it is.
                if (ordersSessionsManager.GetOrderSession(orderId) != null)
                {
                    result.success = false;
                    result.errorCode = "ORDER_ALREADY_HOLDED";
                    result.description = $"CrmId: {crmId}. Order is already on hold";
                    return result;                    
                }

                // The order is reread before the comment edit and again after it, so BlockOrder
                // receives the object as it stands after the change.
                order = PluginContext.Operations.GetOrderById(order.Id);
                PluginContext.Operations.ChangeOrderComment("Order editing by ObdatecQR...", order, CredentialsHelper.GetCredentials(null));
                order = PluginContext.Operations.GetOrderById(order.Id);
                // BlockOrder runs on a pool thread, and an exception there is only logged; it
                // cannot change the reply, which is already built by then.
                Task.Run(() =>
                {
                    try
                    {
                        ordersSessionsManager.BlockOrder(order, duration);
                    }
                    catch (Exception e)
                    {
                        _logger.ErrorOrder("Error while blocking order by begin payment", order, e);
                    }
                });
                result.success = true;
                result.description = $"CrmId: {crmId}. Order blocked successfully";
                // holdExpiresAt is the local time now plus duration, computed here rather than
                // read from the hold started above.
                result.data = new { orderId = order.Id, holdExpiresAt = DateTime.Now.AddSeconds(duration), crmId };
                return result;
            }
            catch (EntityAlreadyInUseException e)
            {
                _logger.Error("Order blocked while handling BeginPayment command", e);
                result.success = false;
                result.description = $"CrmId: {crmId}. Order blocked";
                result.errorCode = "ORDER_BLOCKED";
                PluginContext.Operations.AddErrorMessage("ObdatecQR - заказ заблокирован. Необходимо выйти из заказа.", "ObdatecQR");
                return result;
            }
            catch(Exception e)
            {
                _logger.Error("Error while handling BeginPayment command", e);
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {request.crmId}. {e.Message}",
                    errorCode = "INTERNAL_ERROR"
                };
            }
        }
    }
}
