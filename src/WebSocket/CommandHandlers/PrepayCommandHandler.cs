/*
 * Applies a prepayment sent over the WebSocket to an open order, as an external payment plus an
 * optional external discount. Handle validates the request, extends the order lock held by the
 * sessions manager, and uses that manager's order session when one exists, falling back to the
 * global operations service otherwise. A repeat request carrying the same request id is recognised
 * through PaymentDataHelper and answered without paying twice. Every exit after the order id is
 * read releases the lock in finally. Each failure maps to an ErrorCode, and exceptions also raise
 * an on-screen error message for the operator.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;
using Resto.Front.Api.ZenbeNo.Properties;
using Resto.Front.Api.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    /// <summary>
    /// Depends on the shared sessions and pending-prepay managers passed in. crmId is only echoed
    /// into descriptions and response data.
    /// </summary>
    public class PrepayCommandHandler : BaseWebSocketCommandHandler
    {
        private static readonly PluginLogger _logger = new PluginLogger("PrepayCommandHandler");

        readonly string crmId;
        readonly OrdersSessionsManager ordersSessionsManager;
        readonly PendingPrepayManager pendingPrepayManager;

        public PrepayCommandHandler(
            OrdersSessionsManager ordersSessionsManager,
            PendingPrepayManager pendingPrepayManager,
            string crmId
        )
        {
            this.crmId = crmId;
            this.ordersSessionsManager = ordersSessionsManager;
            this.pendingPrepayManager = pendingPrepayManager;
        }

        /// <summary>
        /// On a payment or a recognised repeat, the result has success set and carries data.
        /// Otherwise success is false, with an errorCode and a description prefixed by the CRM id.
        /// </summary>
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            var result = new CommandHandleResult();
            // Declared outside try so the finally block can tell whether an order id was accepted.
            // It stays Guid.Empty when parsing fails or the id is empty, and in that case no
            // unblock is attempted.
            var waitOrderId = Guid.Empty;
            try
            {
                var data = request.data.ToObject<PaymentRequest>();
                _logger.Info($"Try to parse request data");
                if (data == null)
                {
                    result.success = false;
                    result.errorCode = ErrorCode.INVALID_INPUT;
                    result.description = $"CrmId: {crmId}. Invalid request data";
                    return result;
                }

                waitOrderId = data.orderId;

                if (waitOrderId == Guid.Empty)
                {
                    result.success = false;
                    result.errorCode = ErrorCode.INVALID_INPUT;
                    result.description = $"CrmId: {crmId}. Invalid orderId";
                    return result;
                }

                // продлеваем блокировку заказа в менеджере
                ordersSessionsManager.RefreshOrderBlock(waitOrderId, PendingPrepayManager.GetTimeoutSeconds());

                // сразу после продления попробуем получить сессию
                IOperationService operService = ordersSessionsManager.GetOrderSession(waitOrderId) ?? PluginContext.Operations;

                var orderId = data.orderId;
                var paymentType = ZenbeNo.PaymentType;
                var discountType = ZenbeNo.DiscountType;
                // The payment type is always required, but the discount type only matters when a
                // positive discount is requested.
                if (paymentType == null)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Payment type not registered";
                    result.errorCode = ErrorCode.PAYMENT_TYPE_NOT_SUPPORTED;
                    return result;
                }

                if (discountType == null && data.discount > 0)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Discount not registered";
                    result.errorCode = ErrorCode.DISCOUNT_NOT_REGISTERED;
                    return result;
                }

                // The order is read from the global operations service, not from the session
                // obtained above.
                var order = PluginContext.Operations.TryGetOrderById(orderId);

                if (order == null)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. No such order {data.orderId}";
                    result.errorCode = ErrorCode.ORDER_NOT_FOUND;
                    return result;
                }

                if (order.Status == OrderStatus.Deleted)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Order deleted";
                    result.errorCode = ErrorCode.ORDER_DELETED;
                    return result;
                }

                if (data?.sum < 0)
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Sum {data.sum} less than 0";
                    result.errorCode = ErrorCode.SUM_MISMATCH;
                    return result;
                }
                // Looks up a payment already tied to this request id. A hit marks the call as a
                // repeat of an earlier prepayment and changes the closed-order, sum-check and
                // payment-adding branches below.
                var exist_payment = PaymentDataHelper.Find(order, paymentType, request.id);
                // A closed order counts as success only when this request's payment is already on
                // it, so a retried request gets the final order back instead of an error.
                if (order.Status == OrderStatus.Closed)
                {
                    if (exist_payment != null)
                    {
                        result.success = true;
                        result.description = $"Success";
                        result.data = new { orders = new List<Order>() { OrderConverter.ConvertToOrder(order, null, pendingPrepayManager) }, crmId = crmId };
                        return result;
                    }
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Order already closed";
                    result.errorCode = ErrorCode.CLOSED;
                    return result;
                }


                bool check_sum = true;
                // Absorbs rounding differences below one unit. With 100 remaining, sum 99.5 and
                // discount 0, the difference is 0.5, so the sum becomes exactly 100 - 0 = 100.
                // With sum 80 the difference is 20, and the sum is left for the check below to
                // reject.
                if (Math.Abs((data.sum + data.discount) - (order.ResultSum - order.ProcessedPaymentsSum)) < 1)
                {
                    decimal temp_sum = data.sum;
                    data.sum = order.ResultSum - order.ProcessedPaymentsSum - data.discount;
                    _logger.Info($"Change sum in request: {temp_sum} -> {data.sum}");
                }
                // On a repeat the order already holds this payment, so the remaining balance no
                // longer equals the requested sum and the equality check is skipped.
                if (exist_payment != null)
                {
                    check_sum = false;
                    _logger.Info($"Skip CheckSumForPayment {data.sum}. It's repeat request");
                    _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                }

                if (check_sum && data.sum + data.discount != (order.ResultSum - order.ProcessedPaymentsSum))
                {
                    result.success = false;
                    result.description = $"CrmId: {crmId}. Sum {data.sum} does not match order total {order.ResultSum - order.ProcessedPaymentsSum}";
                    result.errorCode = ErrorCode.SUM_MISMATCH;
                    return result;
                }

                // Called only after the sum has been accepted and before any payment on the order
                // is changed.
                pendingPrepayManager.Cancel(orderId);

                result.data = new object();

                _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");

                // если на заказе уже была предоплата по этому запросу, то не дублируем оплату
                if (exist_payment != null)
                {
                    _logger.Info($"Skip AddExternalPaymentItem {data.sum}");
                }
                else
                { 
                    // Removes every valid payment that was not processed externally, so the
                    // prepayment replaces it. When ordinary deletion is refused with a constraint
                    // violation, the item is deleted as an external payment instead. Any other
                    // failure is logged and the loop moves on to the next item.
                    foreach (IPaymentItem payment in order.Payments.Where(a => a.Status == PaymentStatus.Valid && !a.IsProcessedExternally))
                    {
                        try
                        {
                            _logger.Info($"Delete payment: {payment.Type.Name}");
                            operService.DeletePaymentItem(
                                payment,
                                operService.GetOrderById(order.Id),
                                CredentialsHelper.GetCredentials()
                            );
                        }
                        catch (ConstraintViolationException ex)
                        {
                            try
                            {
                                _logger.Error("Error while deleting payment, trying to delete external payment", ex);
                                _logger.Info($"Delete external payment: {payment.Type.Name}");
                                operService.DeleteExternalPaymentItem(
                                    payment,
                                    operService.GetOrderById(order.Id),
                                    CredentialsHelper.GetCredentials()
                                );
                            }
                            catch (Exception ex2)
                            {
                                _logger.Error("Error while deleting external payment", ex2);
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error while deleting payment", ex);
                        }
                    }

                    // mod in openapi v2
                    order = PluginContext.Operations.GetOrderById(order.Id);

                    // Taken from the reloaded order, so payments that could not be deleted still
                    // count toward this total.
                    decimal order_payments_sum = order.Payments.Sum(a => a.Sum);
                    // Example: ResultSum 100, no remaining payments, sum 90 and discount 10 give
                    // 100 <= 100, so both items are added. The partial-payment notice below
                    // appears only when the total stays strictly under ResultSum.
                    if (order_payments_sum + data.sum + data.discount <= order.ResultSum)
                    {
                        if (data.sum > 0)
                        {
                            _logger.Info($"AddExternalPaymentItem {data.sum}");
                            // The amount is stored as order external data, and the payment item
                            // carries PaymentDataHelper.Create(request.id) as custom data. This is
                            // the same request id that is passed to PaymentDataHelper.Find above.
                            // Each call re-reads the order by id from the global operations
                            // service.
                            TryExecuteOperationWithIOperationServiceFallback(
                                orderId,
                                operService,
                                (service) =>
                                {
                                    service.AddOrderExternalData(
                                        "Resto.Front.Api.ZenbeNo.Prepay",
                                        data.sum.ToString(),
                                        true,
                                        PluginContext.Operations.GetOrderById(orderId),
                                        CredentialsHelper.GetCredentials()
                                    );
                                    return service.AddExternalPaymentItem(
                                        data.sum,
                                        false,
                                        new ExternalPaymentItemAdditionalData()
                                        {
                                            CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id))
                                        },
                                        null,
                                        paymentType,
                                        PluginContext.Operations.GetOrderById(orderId),
                                        CredentialsHelper.GetCredentials()
                                    );
                                }
                            );
                        }
                        // The discount is added as a second external payment item of the discount
                        // type, tagged with the same request id.
                        if (data.discount > 0)
                        {
                            TryExecuteOperationWithIOperationServiceFallback(
                                orderId,
                                operService,
                                (service) =>
                                {
                                    service.AddOrderExternalData(
                                        "Resto.Front.Api.ZenbeNo.PrepayDiscount",
                                        data.discount.ToString(),
                                        true,
                                        PluginContext.Operations.GetOrderById(orderId),
                                        CredentialsHelper.GetCredentials()
                                    );
                                    return service.AddExternalPaymentItem(
                                        data.discount,
                                        false,
                                        new ExternalPaymentItemAdditionalData()
                                        {
                                            CustomData = JsonConvert.SerializeObject(PaymentDataHelper.Create(request.id))
                                        },
                                        null,
                                        discountType,
                                        PluginContext.Operations.GetOrderById(orderId),
                                        CredentialsHelper.GetCredentials()
                                    );
                                }
                            );
                        }
                        if (order_payments_sum + data.sum + data.discount < order.ResultSum)
                        {
                            PluginContext.Operations.AddNotificationMessage("ObdatecQR: Заказ " + order.Number + $" - Внесена частичная оплата {data.sum}", "ObdatecQR");
                        }
                    }
                    else
                    {
                        // In the over-limit case, an existing payment of the prepay type with
                        // exactly this sum is taken as the prepayment already applied, and
                        // handling continues to printing and success.
                        bool any_same_payment =
                            order.Payments.Any(x => x.Type.Id == paymentType.Id
                                && x.Sum == data.sum);
                        if (any_same_payment)
                        {
                            _logger.Info($"Skip AddExternalPaymentItem {data.sum}");
                            _logger.Info($"Payments: {JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                        }
                        else
                        {
                            // Example: ResultSum 100 with payments totalling 70 gives sum_to_pay
                            // 30, so a positive sum is reported as too large. When other payments
                            // already cover the order, sum_to_pay is 0 or less and the order is
                            // reported as having other payments instead.
                            var sum_to_pay = order.ResultSum - order_payments_sum;
                            if (data.sum > 0 && sum_to_pay > 0)
                            {
                                _logger.Error($"The sum received: {data.sum} is greater than needed: {sum_to_pay}");

                                result.success = false;
                                result.errorCode = ErrorCode.SUM_IS_GREATER;
                                result.description = $"CrmId: {crmId}. Sum {data.sum} is greater than needed {sum_to_pay}";
                                
                                PluginContext.Operations.AddErrorMessage("ObdatecQR: заказ #" + order.Number + $" - внесена излишняя сумма {data.sum}", "ObdatecQR");
                            }
                            else
                            {
                                result.success = false;
                                result.errorCode = ErrorCode.ORDER_HAS_ANOTHER_PAYMENTS;
                                result.description = $"CrmId: {crmId}. Cannot add payment to order, there are other payments in order";

                                PluginContext.Operations.AddErrorMessage("ObdatecQR: заказ #" + order.Number + " имеет другие типы оплаты", "ObdatecQR");
                            }

                            return result;
                        }
                    }
                }
                // Printing is optional and controlled by a setting. Only cooking items with no
                // print time that are not deleted are sent, under the waiter's credentials. A
                // print failure is logged and does not fail the prepayment.
                if (Settings.Default.print_items_after_prepay_request)
                {
                    try
                    {
                        var o = operService.GetOrderById(order.Id);
                        var printCookingItems = o.Items
                            .Where(x => x.PrintTime == null && !x.Deleted)
                            .Where(x => x is IOrderCookingItem)
                            .Select(x => x as IOrderCookingItem).ToList();
                        _logger.Info($"Print items: {JsonConvert.SerializeObject(printCookingItems, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                        if (printCookingItems.Count > 0)
                        {
                            operService.PrintOrderItems(o, printCookingItems, CredentialsHelper.GetCredentials(o.Waiter));
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Error on print items after prepay", ex);
                    }
                }
                // The response reports the refreshed status and the remaining sum. sumToPay drops
                // the fraction, so 100.75 remaining is reported as 100.
                order = operService.GetOrderById(data.orderId); // mod in openapi v2
                result.success = true;
                result.description = "Success";
                result.data = new { orderId = order.Id, status = order.Status.ToString(), sumToPay = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum), crmId = crmId };
                PluginContext.Operations.AddNotificationMessage("ObdatecQR: заказ #" + order.Number + $" оплачено {data.sum}", "ObdatecQR");
                return result;
            }
            catch (EntityAlreadyInUseException ex)
            {
                // Maps a lock conflict on the order to ORDER_BLOCKED, and the operator message
                // asks them to exit the order.
                _logger.Error("Order blocked", ex);

                result.success = false;
                result.description = $"CrmId: {crmId}. Order blocked";
                result.errorCode = ErrorCode.ORDER_BLOCKED;

                PluginContext.Operations.AddErrorMessage($"ObdatecQR: заказ заблокирован. Необходимо выйти из заказа", "ObdatecQR");
                return result;
            }
            catch (PaymentActionFailedException ex)
            {
                // Payment failures send the exception's message, details and reason back to the
                // caller, and show the message to the operator.
                _logger.Error("Error while handling Prepay command", ex);
                result.success = false;
                result.description = $"CrmId: {crmId}. {ex.Message} { ex.Details} { ex.Reason}";
                result.errorCode = ErrorCode.PAYMENT_ERROR;

                PluginContext.Operations.AddErrorMessage($"ObdatecQR: ошибка оплаты. " + ex.Message, "ObdatecQR");
                return result;
            }
            catch (Exception ex)
            {
                // Any other exception becomes INTERNAL_ERROR carrying its message.
                _logger.Error("Error while handling Prepay command", ex);
                result.success = false;
                result.description = $"CrmId: {crmId}. " + ex.Message;
                result.errorCode = ErrorCode.INTERNAL_ERROR;

                PluginContext.Operations.AddErrorMessage($"ObdatecQR: ошибка оплаты. " + ex.Message, "ObdatecQR");
                return result;
            }
            finally
            {
                // Runs on every return after the order id was accepted, including validation
                // failures and exceptions, and releases the lock that was extended earlier.
                if (waitOrderId != Guid.Empty)
                {
                    ordersSessionsManager.UnblockOrder(waitOrderId);
                }
            }
        }
    }
}
