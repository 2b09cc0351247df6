/*
 * Completes payment of an order, either on this terminal or on another one through an external
 * operation. The station in the request decides which. No station, or the host terminal's id,
 * takes the local path: it writes the paid sum into the payment processor's shared state, waits
 * for the processor, and then reads the order's remaining sum. Any other station receives the
 * request as JSON through its "Pay" operation, and its reply is returned. On both paths, success
 * means nothing is left to pay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    public class CloseCurrentOrderCommandHandler: BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("CloseCurrentOrderCommandHandler");
        private readonly string crmId;

        public CloseCurrentOrderCommandHandler(string crmId)
        {
            this.crmId = crmId;
        }

        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            CommandHandleResult result = new CommandHandleResult();
            try
            {
                // The whole data object is mapped to PaymentRequest. If data is null, this call
                // throws and the catch reports INTERNAL_ERROR.
                PaymentRequest paymentRequest = request.data.ToObject<PaymentRequest>();
                Guid orderId = Guid.Empty;

                if (paymentRequest.station == null || 
                    paymentRequest.station == PluginContext.Operations.GetHostTerminal().Id)
                {
                    // Only a pay screen open on this terminal supplies the order to pay. Any other
                    // screen is reported as ORDER_NOT_FOUND.
                    if (!(ZenbeNo.CurrentScreen is IOrderPayScreen orderPayScreen))
                    {
                        result.success = false;
                        result.errorCode = "ORDER_NOT_FOUND";
                        result.description = $"CrmId: {crmId}. The order does not exist.";
                        return result;
                    }

                    orderId = orderPayScreen.Order.Id;
                    // The sum reaches the payment processor only through its static OrderPayInfo;
                    // no order id is passed with it.
                    ObdatecPaymentProcessor.OrderPayInfo.paid = paymentRequest.sum;
                    // This loop blocks the thread until the payment processor clears
                    // wait_for_payment, for two minutes at most: the processor's own limit.
                    var waitUntil = DateTime.Now.AddMinutes(2);
                    while (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment && DateTime.Now < waitUntil)
                    {
                        Thread.Sleep(100);
                    }

                    // This extra second passes whether the wait ended by the flag or by the time
                    // limit, and the order is reread after it.
                    Thread.Sleep(1000);
                    // The order is fetched again by id because the pay-screen object predates the
                    // payment, and the order may be gone by now.
                    var newOrder = PluginContext.Operations.TryGetOrderById(orderId);
                    if (newOrder == null)
                    {
                        result.success = false;
                        result.errorCode = "ORDER_NOT_FOUND";
                        result.description = $"CrmId: {crmId}. The order does not exist.";
                        return result;
                    }

                    // As for a remote terminal, success requires exactly zero left to pay. The
                    // fraction is dropped, so ResultSum 1500.75 minus 1000 paid gives 500.
                    result.success = Math.Truncate(newOrder.ResultSum - newOrder.ProcessedPaymentsSum) == decimal.Zero;
                    result.description = result.success ? "Success" : "Payment failed";
                    result.errorCode = !result.success ? "PAYMENT_ERROR" : null;
                    // sumToPay carries the same truncated remainder that decided success.
                    result.data = new PaymentResponse
                    {
                        paidOrderId = newOrder.Id,
                        orderStatus = newOrder.Status.ToString(),
                        sumToPay = Math.Truncate(newOrder.ResultSum - newOrder.ProcessedPaymentsSum),
                        crmId = crmId
                    };
                }
                else
                {
                    _logger.Info($"CallExternalOperation on CLOSE_CURRENT_ORDER");
                    // The station is non-null on this branch, so the cast to Guid holds. The
                    // remote Pay operation receives the serialized request and answers with a
                    // PaymentResponse as JSON.
                    string jsonResponse = PluginContext.Operations.CallExternalOperation<string, string>(
                        ZenbeNo.MODULE_ID,
                        ZenbeNo.ServiceName,
                        "Pay",
                        JsonConvert.SerializeObject(paymentRequest),
                        PluginContext.Operations.GetTerminalById((Guid)paymentRequest.station)
                    );
                    _logger.Info($"CallExternalOperation response: {jsonResponse}");
                    PaymentResponse paymentResponse = JsonConvert.DeserializeObject<PaymentResponse>(jsonResponse);
                    result.data = paymentResponse;
                    // The remote sumToPay is compared exactly here, with no truncation on this
                    // side.
                    result.success = paymentResponse.sumToPay == decimal.Zero;
                    result.description = result.success ? "Success" : "Payment failed";
                    result.errorCode = !result.success ? "PAYMENT_ERROR" : null;
                }
                return result;
            }
            catch (Exception e)
            {
                // Any exception, including a failed remote call or bad JSON, yields INTERNAL_ERROR
                // with the exception message.
                _logger.Error("Error while handling CloseCurrentOrder command", e);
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
