/*
 * Handles a cancel-payment request. If the payment processor is waiting for a payment, the request
 * only raises the processor's cancel flag and succeeds without reading an order id. Otherwise it
 * validates the order id and looks the order up. It then releases the order's hold through the
 * shared OrdersSessionsManager, and it answers with success whether a hold was released or none
 * existed.
 */
using System;
using System.Threading.Tasks;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class CancelPaymentCommandHandler:BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("CancelPaymentCommandHandler");
        private readonly string crmId;
        private readonly OrdersSessionsManager ordersSessionsManager;

        public CancelPaymentCommandHandler(OrdersSessionsManager ordersSessionsManager, string crmId)
        {
            this.crmId = crmId;
            this.ordersSessionsManager = ordersSessionsManager;
        }
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            CommandHandleResult result = new CommandHandleResult();
            try
            {
                // OrderPayInfo is static state that CloseCurrentOrderCommandHandler also writes
                // to. This check comes first, so while a payment is awaited the orderId in the
                // request is ignored and no session is released here.
                if (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment)
                {
                    ObdatecPaymentProcessor.OrderPayInfo.cancel = true;
                    result.success = true;
                    result.description = $"CrmId: {crmId}. Order hold successfully";
                    result.data = new {crmId};
                    return result;
                }

                // Null data or a missing orderId yields a null id, which is reported as INVALID_INPUT below.
                string orderIdString = request.data?.GetValue("orderId")?.ToString();
                if (string.IsNullOrEmpty(orderIdString))
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. Missing required field 'orderId'";
                    return result;
                }
                // An id that is present but not a Guid, such as "123", fails here with
                // INVALID_INPUT, the same code used for a missing id.
                if (!Guid.TryParse(orderIdString, out var orderId))
                {
                    result.success = false;
                    result.errorCode = "INVALID_INPUT";
                    result.description = $"CrmId: {crmId}. Invalid orderId={orderIdString}. It must be Guid";
                    return result;
                }
                var order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order == null)
                {
                    result.success = false;
                    result.errorCode = "ORDER_NOT_FOUND";
                    result.description = $"CrmId: {crmId}. No such order {orderId}";
                    return result;
                }

                // No session means nothing is held, so the cancel counts as already done and
                // reports success. Repeated cancels therefore all succeed.
                if (ordersSessionsManager.GetOrderSession(orderId) == null)
                {
                    result.success = true;
                    result.description = $"CrmId: {crmId}. Order already unholded";
                    return result;
                }

                // The hold is released only after both the order and its session were found.
                ordersSessionsManager.UnblockOrder(order.Id);
                result.success = true;
                result.description = $"CrmId: {crmId}. Order successfully unholded";
                return result;
            }
            catch (Exception e)
            {
                _logger.Error("Error while handling CancelPayment command", e);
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
