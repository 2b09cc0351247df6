/*
 * Answers a request for the order currently being paid, either on this terminal or on another
 * station of the group. When no station is given or it names the host terminal, the order is read
 * from the local order-pay screen. It is returned only while the payment processor's pay info says
 * a payment is awaited; otherwise an empty order object comes back. For any other station the same
 * request is forwarded to that terminal and its JSON reply is deserialized. If block_order is set
 * and an order was produced, the order session is then blocked for the requesting CRM.
 */
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class GetCurrentOrderCommandHandler : BaseWebSocketCommandHandler
    {
        private readonly string crmId;
        private readonly OrdersSessionsManager ordersSessionsManager;
        private readonly PendingPrepayManager pendingPrepayManager;

        public GetCurrentOrderCommandHandler(OrdersSessionsManager ordersSessionsManager, PendingPrepayManager pendingPrepayManager, string crmId)
        {
            this.crmId = crmId;
            this.ordersSessionsManager = ordersSessionsManager;
            this.pendingPrepayManager = pendingPrepayManager;
        }

        private static readonly PluginLogger _logger = new PluginLogger("GetCurrentOrderCommandHandler");

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            try
            {
                // Reference loops are ignored because the screen object graph can refer back to
                // itself, and Json.NET rejects self-referencing loops by default.
                _logger.Info(
                    $"Current screen is {JsonConvert.SerializeObject(ZenbeNo.CurrentScreen, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}",
                    nameof(Handle));
                _logger.Info($"Current order data is {JsonConvert.SerializeObject(ObdatecPaymentProcessor.OrderPayInfo)}", nameof(Handle));

                var data = request.data.ToObject<PaymentRequest>();
                var orderId = Guid.Empty;

                var result = new CommandHandleResult
                {
                    success = true,
                    description = "Success",
                };

                // A null station is handled on whichever terminal received the request, the same
                // as naming the host terminal.
                if (data.station == null ||
                    PluginContext.Operations.GetHostTerminal().Id == data.station)
                {
                    // Any screen other than an order-pay screen, such as a table or menu screen,
                    // yields an empty order object with success.
                    if (ZenbeNo.CurrentScreen is not IOrderPayScreen currentOrderPayScreen)
                    {
                        result.data = new { order = new object() };
                        return result;
                    }

                    // An order-pay screen alone is not enough: the order is reported only while
                    // the payment processor waits for payment, so a screen still open after
                    // payment gives an empty order.
                    if (!ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment)
                    {
                        result.data = new { order = new object() };
                        return result;
                    }

                    orderId = currentOrderPayScreen.Order.Id;
                    result.data = new
                    {
                        order = OrderConverter.ConvertToOrder(PluginContext.Operations.GetOrderById(orderId), pendingPrepayManager: pendingPrepayManager),
                        crmId
                    };
                }
                else
                {
                    // Runs this module's GetCurrentOrder operation on the target terminal, passing
                    // the request data re-serialized as JSON, and gets back that terminal's reply
                    // as a string.
                    var response = PluginContext.Operations.CallExternalOperation<string, string>(
                        ZenbeNo.MODULE_ID,
                        ZenbeNo.ServiceName,
                        "GetCurrentOrder",
                        JsonConvert.SerializeObject(data),
                        PluginContext.Operations.GetTerminalById(data.station.Value));

                    result.data = new
                    {
                        order = JsonConvert.DeserializeObject<Models.Order>(response),
                        crmId
                    };
                }

                // Reached only when the result holds an order from either branch; the two
                // empty-order returns above leave the order unblocked.
                if (data.block_order)
                    ordersSessionsManager.BlockOrderByRequest(request, crmId, out _);

                result.success = true;
                result.description = "Success";

                return result;
            }
            catch (Exception ex)
            {
                _logger.Error("Error while handling GetCurrentOrder command", ex, nameof(Handle));
                // The failure description takes crmId from the request rather than from the
                // handler's own field.
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {request.crmId}. {ex.Message}",
                    errorCode = "INTERNAL_ERROR"
                };
            }
        }
    }
}
