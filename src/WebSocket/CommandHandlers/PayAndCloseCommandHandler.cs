/*
 * Handles a pay-and-close command for one order. It reads a PaymentRequest and checks the ids, the
 * registered payment and discount types and the remaining sum. It bills the order if needed, adds
 * external payments for the sum and the discount, and pays the order once its payments cover the
 * total. Orders that must be split between cash registers are split first, and the sum and
 * discount are spread over the parts in list order. The order is held through
 * ordersSessionsManager for the whole call and released in the finally block. Every outcome is a
 * CommandHandleResult; failures also post an error message through PluginContext.Operations.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers;

/// <summary>
/// crmId is echoed in every description and response so the caller can match results;
/// pendingPrepayManager is passed only to OrderConverter.
/// </summary>
public class PayAndCloseCommandHandler(
    OrdersSessionsManager ordersSessionsManager,
    PendingPrepayManager pendingPrepayManager,
    string crmId
) : BaseWebSocketCommandHandler
{
    private static readonly PluginLogger _logger = new PluginLogger("PayAndCloseCommandHandler");

#nullable enable
    public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
    {
        // One result object is filled in by whichever branch ends the call and is then returned;
        // nothing is thrown to the caller.
        var handleResult = new CommandHandleResult();
        // Stays Guid.Empty until a valid orderId is read, so the finally block unblocks only
        // orders this call may have locked.
        var order_id = Guid.Empty;
        try
        {
            PaymentRequest? data;
            // A missing payload throws NullReferenceException here, which the outer catch
            // reports as INTERNAL_ERROR.
            data = request.data.ToObject<PaymentRequest>();
            _logger.Info("Try to parse request data", nameof(Handle));
            // A payload that deserializes to null ends here as INVALID_INPUT, before any lock is
            // taken.
            if (data == null)
            {
                handleResult.success = false;
                handleResult.errorCode = "INVALID_INPUT";
                handleResult.description = $"CrmId: {crmId}. Invalid request data";

                return handleResult;
            }

            order_id = data.orderId;
            // An empty orderId is rejected before the lock, so order_id stays empty and the
            // finally block skips UnblockOrder.
            if (order_id == Guid.Empty)
            {
                handleResult.success = false;
                handleResult.errorCode = "INVALID_INPUT";
                handleResult.description = $"CrmId: {crmId}. Invalid orderId";
                return handleResult;
            }

            // блокируем заказ, чтобы другие запросы не повлияли на состояние заказа
            // если заказ уже заблокирован, то ошибку выдаст менеджер блокировок
            var _ = ordersSessionsManager.RefreshOrderBlock(order_id,
                PendingPrepayManager.GetTimeoutSeconds());

            // Order-changing calls go through the order's session if the manager has one;
            // otherwise they go through PluginContext.Operations. Reads below always use
            // PluginContext.Operations.
            var operationService = ordersSessionsManager.GetOrderSession(order_id) ?? PluginContext.Operations;

            order_id = data.orderId;
            var paymentType = ZenbeNo.PaymentType;
            var discountType = ZenbeNo.DiscountType;
            // A registered payment type is required for every request, even one that is all
            // discount.
            if (paymentType == null)
            {
                handleResult.success = false;
                handleResult.description = $"CrmId: {crmId}. Payment type not registered";
                handleResult.errorCode = "PAYMENT_TYPE_NOT_SUPPORTED";
                return handleResult;
            }

            // A discount type is needed only when a positive discount must be booked; zero or
            // negative discounts pass without one.
            if (discountType == null && data.discount > 0)
            {
                handleResult.success = false;
                handleResult.description = $"CrmId: {crmId}. Discount not registered";
                handleResult.errorCode = "DISCOUNT_NOT_REGISTERED";
                return handleResult;
            }

            // The order is read through PluginContext.Operations, not through the session chosen
            // above.
            var order = PluginContext.Operations.TryGetOrderById(order_id);
            if (order == null)
            {
                handleResult.success = false;
                handleResult.description = $"CrmId: {crmId}. No such order {data.orderId}";
                handleResult.errorCode = "ORDER_NOT_FOUND";
                return handleResult;
            }

            // Deleted orders are refused before any payment lookup or change.
            if (order.Status == OrderStatus.Deleted)
            {
                handleResult.success = false;
                handleResult.description = $"CrmId: {crmId}. Order deleted";
                handleResult.errorCode = "ORDER_DELETED";
                return handleResult;
            }

            // Find is given the order, the payment type and the request id; a non-null result is
            // treated below as a repeat of this same request.
            Models.PaymentData? payment = PaymentDataHelper.Find(order, paymentType, request.id);

            // A closed order succeeds only if this request's payment is already on it, which
            // returns the converted order. Otherwise the result is CLOSED.
            if (order.Status == OrderStatus.Closed)
            {
                // Случай постфикса - пытаемся закрыть уже закрытый заказ
                if (payment != null)
                {
                    handleResult.success = true;
                    handleResult.description = "Success";
                    handleResult.data = new
                    {
                        orders = (new[]
                                {
                                    OrderConverter.ConvertToOrder(order, null, pendingPrepayManager) 
                                })
                                .ToList(),
                        crmId = crmId
                    };

                    return handleResult;
                }

                handleResult.success = false;
                handleResult.description = $"CrmId: {crmId}. Order already closed";
                handleResult.errorCode = "CLOSED";
                return handleResult;
            }

            // Дробное округленные суммы данные агрегатора часто могут не соответствовать
            // например, ожидаемые суммы17900.00, фактические 17899.52 - нужно их скорректировать
            if (Math.Abs(data.sum + data.discount - (order.ResultSum - order.ProcessedPaymentsSum)) < 1)
            {
                // Example: ResultSum 1500.40, nothing processed, discount 100 and sum 1400 give a
                // gap of 0.40, under 1, so sum becomes 1500.40 - 0 - 100 = 1400.40.
                decimal org_sum = data.sum;
                data.sum = order.ResultSum - order.ProcessedPaymentsSum - data.discount;
                _logger.Info($"Change sum in request: {org_sum} -> {data.sum}",
                    nameof(Handle));
            }

            // A repeat request skips the exact-sum check, because its own payment may already be
            // counted in ProcessedPaymentsSum.
            bool need_number_check = true;
            if (payment != null)
            {
                need_number_check = false;
                _logger.Info(
                    $"Skip CheckSumForPayment {data.sum}. It's repeat request",
                    nameof(Handle));
                // for debug
                _logger.Info(
                    $"Payments: {JsonConvert.SerializeObject(
                        order.Payments, new JsonSerializerSettings
                        {
                            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                        })}",
                    nameof(Handle));
            }

            // After the rounding step, sum plus discount must equal the unpaid amount exactly.
            // Example: 500 unpaid with sum 480 and no discount returns SUM_MISMATCH.
            if (need_number_check && data.sum + data.discount != order.ResultSum - order.ProcessedPaymentsSum)
            {
                handleResult.success = false;
                handleResult.description = $"CrmId: {crmId}. Sum {data.sum} does not match order total {order.ResultSum - order.ProcessedPaymentsSum}";
                handleResult.errorCode = "SUM_MISMATCH";
                return handleResult;
            }

            // An order not yet in Bill status first has its unprinted items sent to print and is
            // then billed, so payments are added to a billed order.
            if (order.Status != OrderStatus.Bill)
            {
                // Keeps items with no PrintTime that are not deleted and are cooking items; only
                // these are printed.
                List<IOrderCookingItem> orderCookingItems = order.Items.Where(x => x is
                {
                    PrintTime: null,
                    Deleted: false
                }).Where(x => x is IOrderCookingItem).Select(x => x as IOrderCookingItem)!.ToList();
                if (orderCookingItems.Count > 0)
                {
                    operationService.PrintOrderItems(order, orderCookingItems,
                    CredentialsHelper.GetCredentials());
                }

                // Reloaded after printing so BillOrder gets the current order, and reloaded again
                // after billing before the payment lookup is repeated.
                order = PluginContext.Operations.GetOrderById(order.Id);
                _logger.InfoOrder("BillOrder", order, "Handle");
                operationService.BillOrder(order, 60, CredentialsHelper.GetCredentials());
                order = PluginContext.Operations.GetOrderById(order.Id);
                payment = PaymentDataHelper.Find(
                    order,
                    paymentType,
                    request.id
                );
            }

            handleResult.data = new object();
            // A negative sum, which the rounding step can produce when the discount exceeds what
            // is unpaid, is refused as SUM_MISMATCH.
            if ((data?.sum ?? -1) < 0)
            {
                handleResult.success = false;
                handleResult.description = $"CrmId: {crmId}. Sum {data.sum} less than 0";
                handleResult.errorCode = "SUM_MISMATCH";
                return handleResult;
            }

            // The split check decides between the multi-register path below and the single-order
            // path after it.
            CheckSplitResultDto checkResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
            if (checkResult.CheckSplitRequiredResult == CheckSplitRequiredResult.Required)
            {
                _logger.InfoOrder("Split is required", order, "Handle");

                // The split is done on a freshly read order, and each returned part is then
                // handled in list order.
                IReadOnlyList<IOrder> splitted_orders = TryExecuteOperationWithIOperationServiceFallback(
                    order_id,
                    operationService,
                    operService => operService.SplitOrderBetweenCashRegisters(
                        PluginContext.Operations.GetOrderById(order_id),
                        CredentialsHelper.GetCredentials()
                    )
                );
                var orders = new List<Models.Order>();
                for (int i = 0; i < splitted_orders.Count; i++)
                {
                    IOrder new_order = splitted_orders[i];
                    IOrder new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);

                    // Checked again per part to get that part's PointOfSale, whose name goes into
                    // the payment's custom data and the converted order.
                    checkResult = PluginContext.Operations.NeedToSplitOrderBeforePayment(new_order_with_payment);

                    // Each part takes as much of the remaining request sum as it still lacks.
                    // Example: sum 10000, parts of 6000 and 4000 gives 6000 then 4000. If the sum
                    // runs out, later parts get 0 and no payment of the sum is added to them.
                    decimal paid_sum = Math.Min(data.sum,
                        new_order.ResultSum - new_order.Payments.Sum(a => a.Sum));
                    // paid_sum uses the payments on the part as returned by the split, not the
                    // reloaded copy.
                    _logger.Info($"AddExternalPaymentItem {paid_sum}", nameof(Handle));
                    // With a zero share no payment item is added for the sum, but the part still
                    // takes discount and may still be paid if it is already covered.
                    if (paid_sum == 0)
                    {
                        _logger.Info("Sum is 0", nameof(Handle));
                    }
                    else
                    {
                        TryExecuteOperationWithIOperationServiceFallback(
                            order_id,
                            operationService,
                            operService => operService.AddExternalPaymentItem(
                                sum: paid_sum,
                                excludeFromReports: false,
                                additionalData: new ExternalPaymentItemAdditionalData
                                {
                                    CustomData = JsonConvert.SerializeObject(
                                        PaymentDataHelper.Create(
                                            uuid: request.id,
                                            name: checkResult?.PointOfSale?.Name
                                        )
                                    )
                                },
                                organizationDetailsInfo: null,
                                paymentType: paymentType,
                                order: PluginContext.Operations.GetOrderById(new_order.Id),
                                credentials: CredentialsHelper.GetCredentials(),
                                customer: null)
                        );

                        new_order_with_payment = PluginContext.Operations.GetOrderById(
                            new_order.Id
                        );
                    }

                    // The discount covers what the part still lacks after the sum, under the
                    // discount type. Example: sum 280 and discount 20 over a part of 300.
                    decimal paid_discount = Math.Min(data.discount,
                        new_order.ResultSum - new_order.Payments.Sum(a => a.Sum) - paid_sum);
                    // A zero or negative share adds no discount item, so the remaining discount is
                    // carried to the next part unchanged.
                    if (paid_discount > 0)
                    {
                        TryExecuteOperationWithIOperationServiceFallback(
                            order_id,
                            operationService,
                            operService => operService.AddExternalPaymentItem(
                                sum: paid_discount,
                                excludeFromReports: false,
                                additionalData: new ExternalPaymentItemAdditionalData
                                {
                                    CustomData = JsonConvert.SerializeObject(
                                        PaymentDataHelper.Create(
                                            uuid: request.id,
                                            name: checkResult?.PointOfSale?.Name
                                        )
                                    )
                                },
                                organizationDetailsInfo: null,
                                paymentType: discountType,
                                order: PluginContext.Operations.GetOrderById(new_order.Id),
                                credentials: CredentialsHelper.GetCredentials(),
                                customer: null)
                        );
                        // What remains of the sum and the discount carries over to the following
                        // parts.
                        data.discount -= paid_discount;
                        new_order_with_payment = PluginContext.Operations.GetOrderById(
                            new_order.Id
                        );
                    }

                    data.sum -= paid_sum;
                    orders.Add(
                        OrderConverter.ConvertToOrder(new_order_with_payment, checkResult.PointOfSale,
                            pendingPrepayManager));
                    // A part is paid as soon as its payments reach its total; parts left short are
                    // only logged and stay unpaid.
                    if (new_order_with_payment.Payments.Sum(a => a.Sum) >= new_order_with_payment.ResultSum)
                    {
                        // A payment failure on any part returns at once; later parts are not
                        // handled and nothing already paid is reversed here.
                        _logger.InfoOrder("PayOrder", new_order_with_payment, "Handle");
                        try
                        {
                            TryExecuteOperationWithIOperationServiceFallback(
                                order_id,
                                operationService,
                                operService => operService.PayOrder(
                                    order: new_order_with_payment,
                                    enablePrintChequeOnClient: true,
                                    credentials: CredentialsHelper.GetCredentials(),
                                    chequeAdditionalInfo: null
                                )
                            );
                            continue;
                        }
                        catch (EntityAlreadyInUseException e)
                        {
                            _logger.Error("Order blocked", e, "Handle");
                            handleResult.success = false;
                            handleResult.description = $"CrmId: {crmId}. Order blocked";
                            handleResult.errorCode = "ORDER_BLOCKED";
                            PluginContext.Operations.AddErrorMessage(
                                $"ObdatecQR: заказ #{new_order_with_payment.Number} заблокирован. Необходимо выйти из заказа",
                                "ObdatecQR");
                            return handleResult;
                        }
                        catch (PaymentActionFailedException e)
                        {
                            _logger.Error("Error while paying split order", e, "Handle");
                            handleResult.success = false;
                            handleResult.description =
                                $"CrmId: {crmId}. {e.Message} {e.Details} {e.Reason}";
                            handleResult.errorCode = "PAYMENT_ERROR";
                            // The message uses the original order's number and the sum still left
                            // after this part's share was taken.
                            PluginContext.Operations.AddErrorMessage(
                                $"ObdatecQR: заказ #{order.Number} ошибка оплаты."
                                + (data?.sum > 0 ? $" Сумма: {data.sum}." : ".") + " " + e.Message,
                                "ObdatecQR");
                            return handleResult;
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Error while paying split order", e, "Handle");
                            handleResult.success = false;
                            handleResult.description = $"CrmId: {crmId}. {e.Message}";
                            handleResult.errorCode = "INTERNAL_ERROR";
                            PluginContext.Operations.AddErrorMessage(
                                $"ObdatecQR: заказ #{order.Number} ошибка оплаты."
                                + (data?.sum > 0 ? $" Сумма: {data.sum}." : ".") + " " + e.Message,
                                "ObdatecQR");
                            return handleResult;
                        }
                    }
                    else
                    {
                        _logger.Info(
                            $"Skip PayOrder. Payments.Sum(a => a.Sum): {new_order_with_payment.Payments.Sum(a => a.Sum)}",
                            nameof(Handle));
                    }
                }

                // The response reads the original order id again, and sumToPay drops the fraction,
                // so 120.75 left to pay is reported as 120.
                order = PluginContext.Operations.GetOrderById(data.orderId);
                handleResult.success = true;
                handleResult.description = "Success";
                handleResult.data = new PaymentResponse
                {
                    paidOrderId = order.Id,
                    orderStatus = order.Status.ToString(),
                    sumToPay = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum),
                    crmId = crmId
                };
                return handleResult;
            }

            // for debug
            _logger.Info(
                $"Payments: {JsonConvert.SerializeObject(
                    order.Payments, new JsonSerializerSettings
                    {
                        ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                    })}",
                nameof(Handle));
            decimal sum_payments;
            // A repeat request adds nothing and goes straight to the pay-if-covered step below.
            if (payment != null)
            {
                _logger.Info($"Skip AddExternalPaymentItem {data.sum}", nameof(Handle));
            }
            else
            {
                // если ранее была добавлена не этим плагином оплата - пытаемся ее удалить
                foreach (var p in order.Payments.Where(a => a.Status == PaymentStatus.Valid && !a.IsProcessedExternally))
                {
                    try
                    {
                        _logger.Info($"Delete payment: {p.Type.Name}", nameof(Handle));
                        operationService.DeletePaymentItem(
                            p,
                            PluginContext.Operations.GetOrderById(
                                order.Id
                            ),
                            CredentialsHelper.GetCredentials()
                        );
                    }
                    catch (ConstraintViolationException e)
                    {
                        // When a plain delete breaks a constraint, the same payment is tried as an
                        // external payment. A failure of either is only logged and the loop goes
                        // on.
                        try
                        {
                            _logger.Error("Error while deleting payment, trying to delete external payment", e, "Handle");
                            _logger.Info($"Delete external payment: {p.Type.Name}", nameof(Handle));
                            operationService.DeleteExternalPaymentItem(
                                p,
                                PluginContext.Operations.GetOrderById(
                                    order.Id
                                ),
                                CredentialsHelper.GetCredentials()
                            );
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("Error while deleting external payment", ex, "Handle");
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.Error("Error while deleting payment", e, "Handle");
                    }
                }

                // Reloaded so the total counts only the payments left after the deletes.
                order = PluginContext.Operations.GetOrderById(order.Id);
                sum_payments = order.Payments.Sum(a => a.Sum);
                // Example: ResultSum 1000 with 0 already paid and sum 600 fits, so 600 is added
                // and, because 600 < 1000, a partial-payment notice is shown.
                if (sum_payments + data.sum + data.discount <= order.ResultSum)
                {
                    // Sum and discount are added as separate items, each only when positive; the
                    // discount goes under the discount type.
                    if (data.sum > 0)
                    {
                        _logger.Info($"AddExternalPaymentItem {data.sum}", nameof(Handle));
                        TryExecuteOperationWithIOperationServiceFallback(
                            order_id,
                            operationService,
                            operService => operService.AddExternalPaymentItem(
                                sum: data.sum,
                                excludeFromReports: false,
                                additionalData: new ExternalPaymentItemAdditionalData
                                {
                                    CustomData = JsonConvert.SerializeObject(
                                        PaymentDataHelper.Create(
                                            uuid: request.id,
                                            name: checkResult?.PointOfSale?.Name
                                        )
                                    )
                                },
                                organizationDetailsInfo: null,
                                paymentType: paymentType,
                                order: PluginContext.Operations.GetOrderById(order_id),
                                credentials: CredentialsHelper.GetCredentials(),
                                customer: null)
                        );
                    }

                    if (data.discount > 0)
                    {
                        TryExecuteOperationWithIOperationServiceFallback(
                            order_id,
                            operationService,
                            operService => operService.AddExternalPaymentItem(
                                sum: data.discount,
                                excludeFromReports: false,
                                additionalData: new ExternalPaymentItemAdditionalData
                                {
                                    CustomData = JsonConvert.SerializeObject(
                                        PaymentDataHelper.Create(
                                            uuid: request.id,
                                            name: checkResult?.PointOfSale?.Name
                                        )
                                    )
                                },
                                organizationDetailsInfo: null,
                                paymentType: discountType,
                                order: PluginContext.Operations.GetOrderById(order_id),
                                credentials: CredentialsHelper.GetCredentials(),
                                customer: null)
                        );
                    }

                    if (sum_payments + data.sum + data.discount < order.ResultSum)
                    {
                        PluginContext.Operations.AddNotificationMessage(
                            $"ObdatecQR: Заказ {order.Number}" + $" - Внесена частичная оплата {data.sum}",
                            "ObdatecQR");
                    }
                }
                else if (order.Payments.Any(x =>
                             x.Type.Id == paymentType.Id && x.Sum == data.sum))
                {
                    _logger.Info($"Skip AddExternalPaymentItem {data.sum}", nameof(Handle));
                    _logger.Info(
                        $"Payments: {JsonConvert.SerializeObject(
                            order.Payments, new JsonSerializerSettings
                            {
                                ReferenceLoopHandling = ReferenceLoopHandling.Ignore
                            })}",
                        nameof(Handle));
                }
                else
                {
                    // Example: ResultSum 1000, 700 already paid and sum 400 leave 300 owed, so the
                    // result is SUM_IS_GREATER. With nothing owed, it is
                    // ORDER_HAS_ANOTHER_PAYMENTS.
                    decimal sum_in_order = order.ResultSum - sum_payments;
                    if (data.sum > 0 && sum_in_order > 0)
                    {
                        _logger.Error($"The sum received: {data.sum} is greater than needed: {sum_in_order}", null, "Handle");
                        handleResult.success = false;
                        handleResult.errorCode = "SUM_IS_GREATER";
                        handleResult.description = $"CrmId: {crmId}. Sum {data.sum} is greater than needed {sum_in_order}";
                        PluginContext.Operations.AddErrorMessage(
                            $"ObdatecQR: заказ #{order.Number}"
                            + $" - внесена излишняя сумма {data.sum}",
                            "ObdatecQR");
                        return handleResult;
                    }

                    handleResult.success = false;
                    handleResult.errorCode = "ORDER_HAS_ANOTHER_PAYMENTS";
                    handleResult.description = $"CrmId: {crmId}. Cannot add payment to order, there are other payments in order";
                    PluginContext.Operations.AddErrorMessage(
                            $"ObdatecQR: заказ #{order.Number}"
                            + $" имеет другие типы оплаты",
                            "ObdatecQR");
                    return handleResult;
                }
            }

            order = PluginContext.Operations.GetOrderById(order_id);
            var have_payments = order.Payments.FirstOrDefault(x =>
                x.Type.Id == ZenbeNo.PaymentType.Id);
            // All payments on the freshly read order are summed; the order is paid only when they
            // reach ResultSum, otherwise it stays open with what was added.
            sum_payments = order.Payments.Sum(a => a.Sum);
            if (sum_payments >= order.ResultSum)
            {
                _logger.InfoOrder("PayOrder", order, "Handle");
                try
                {
                    TryExecuteOperationWithIOperationServiceFallback(
                        order_id,
                        operationService,
                        operServ =>
                        {
                            // PayOrder gets the order as read at call time, after every payment
                            // added above.
                            operServ.PayOrder(
                                order: PluginContext.Operations.GetOrderById(
                                    order_id
                                ),
                                enablePrintChequeOnClient: true,
                                credentials: CredentialsHelper.GetCredentials(),
                                chequeAdditionalInfo: null
                            );
                        }
                    );
                }
                // в этом случае мы вышли из заказа
                catch (EntityAlreadyInUseException e)
                {
                    _logger.Error("Order blocked", e, "Handle");
                    handleResult.success = false;
                    handleResult.description = $"CrmId: {crmId}. Order blocked";
                    handleResult.errorCode = "ORDER_BLOCKED";

                    PluginContext.Operations.AddErrorMessage(
                        $"ObdatecQR: заказ #{order.Number} заблокирован. Необходимо выйти из заказа",
                        "ObdatecQR");

                    return handleResult;
                }
                catch (PaymentActionFailedException e)
                {
                    _logger.Error("Error while paying order", e, "Handle");
                    handleResult.success = false;
                    handleResult.description =
                        $"CrmId: {crmId}. {e.Message} {e.Details} {e.Reason}";
                    handleResult.errorCode = "PAYMENT_ERROR";
                    PluginContext.Operations.AddErrorMessage(
                        $"ObdatecQR: заказ #{order.Number} ошибка оплаты."
                        + (data?.sum > 0 ? $" Сумма: {data.sum}." : ".") + " " + e.Message,
                        "ObdatecQR");

                    return handleResult;
                }
                catch (Exception e)
                {
                    _logger.Error("Error while paying order", e, "Handle");
                    handleResult.success = false;
                    handleResult.description = $"CrmId: {crmId}. {e.Message}";
                    handleResult.errorCode = "INTERNAL_ERROR";
                    PluginContext.Operations.AddErrorMessage(
                        $"ObdatecQR: заказ #{order.Number} ошибка оплаты."
                        + (data?.sum > 0 ? $" Сумма: {data.sum}." : ".") + " " + e.Message,
                        "ObdatecQR");
                    return handleResult;
                }
            }
            else
            {
                _logger.InfoOrder("Skip PayOrder", order, "Handle");
            }

            // This success payload is an anonymous object with orderId and status, unlike the
            // PaymentResponse returned by the split path.
            order = PluginContext.Operations.GetOrderById(data.orderId);
            handleResult.success = true;
            handleResult.description = "Success";
            handleResult.data = new
            {
                orderId = order.Id,
                status = order.Status.ToString(),
                sumToPay = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum),
                crmId = crmId
            };

            // The notice shows data.sum as used in this path, which may be the rounded value set
            // earlier.
            PluginContext.Operations.AddNotificationMessage(
                $"ObdatecQR: заказ #{order.Number} оплачено {data.sum}",
                "ObdatecQR");
            return handleResult;
        }
        catch (EntityAlreadyInUseException e)
        {
            _logger.Error("Order blocked", e, "Handle");
            handleResult.success = false;
            handleResult.description = $"CrmId: {crmId}. Order blocked";
            handleResult.errorCode = "ORDER_BLOCKED";
            PluginContext.Operations.AddErrorMessage(
                "ObdatecQR: заказ заблокирован. Необходимо выйти из заказа",
                "ObdatecQR");

            return handleResult;
        }
        catch (PaymentActionFailedException e)
        {
            _logger.Error("Error while handling PayAndClose command", e, "Handle");
            handleResult.success = false;
            handleResult.description =
                $"CrmId: {crmId}. {e.Message} {e.Details} {e.Reason}";
            handleResult.errorCode = "PAYMENT_ERROR";
            PluginContext.Operations.AddErrorMessage(
                "ObdatecQR: ошибка оплаты. " + e.Message,
                "ObdatecQR");
            return handleResult;
        }
        catch (Exception e)
        {
            // Any other failure, including a missing payload or an exception rethrown by the
            // helpers, ends as INTERNAL_ERROR.
            _logger.Error("Error while handling PayAndClose command", e, "Handle");
            handleResult.success = false;
            handleResult.description = $"CrmId: {crmId}. {e.Message}";
            handleResult.errorCode = "INTERNAL_ERROR";
            PluginContext.Operations.AddErrorMessage(
                "ObdatecQR: ошибка оплаты. " + e.Message,
                "ObdatecQR");
            return handleResult;
        }
        finally
        {
            // Runs on every return and every exception once a non-empty orderId was read,
            // including when RefreshOrderBlock itself threw.
            if (order_id != Guid.Empty)
            {
                // разблокитурем заказ
                ordersSessionsManager.UnblockOrder(order_id);
            }
        }
    }
}
