/*
 * Drives the plug-in's payment commands against a simulated front and cloud server. BEGIN_PAYMENT
 * and CANCEL_PAYMENT take and release a hold on an order, and PAY_AND_CLOSE and PREPAY add the
 * plug-in's payment and discount types. GET_CURRENT_ORDER and CLOSE_CURRENT_ORDER work on the
 * order shown on the pay screen through a QR payment flow. That flow is coordinated by a static
 * OrderPaymentInformation that the command and a payment side read and write, so tests that set
 * it, or ZenbeNo.CurrentScreen, must restore both. A helper thread plays the payment side, because
 * the real processor's Pay needs WPF.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Orders;
using Xunit;
using static Resto.Front.Api.ZenbeNo.Tests.OrderCommandsTests;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    [Collection(CloudServerCollection.Name)]
    public class PaymentCommandsTests
    {
        private readonly CloudServerFixture cloud;

        public PaymentCommandsTests(CloudServerFixture cloud) => this.cloud = cloud;

        [Fact]
        public void BeginPayment_HoldsTheOrderUntilCancelPayment()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                // The sessions manager holds an order while the plug-in owns it; its
                // GetOrderSession returns null for an order that is not held.
                var sessions = plugin.Service<OrdersSessionsManager>("ordersSessionsManager");
                var order = NewOrder(plugin.Front.Sections[0].Tables[0], Product(plugin.Front, "Tea"));

                // Timeout is in seconds; the hold's expiry should come back about a minute from
                // now.
                var begun = plugin.Run("BEGIN_PAYMENT", new { orderId = order.Id, timeout = 60 });

                Assert.True(begun.Value<bool>("success"), begun.ToString());
                // The range of 50 to 61 seconds allows for time spent before and during the call.
                // The expiry is compared against local time.
                Assert.InRange(begun["data"].Value<DateTime>("holdExpiresAt"), DateTime.Now.AddSeconds(50), DateTime.Now.AddSeconds(61));
                Assert.True(WaitFor(() => sessions.GetOrderSession(order.Id) != null));
                // While the plug-in holds the order, a change made at the front fails, and Comment
                // returns false.
                Assert.False(Comment(order.Id, "edit at the front"));
                // A second BEGIN_PAYMENT on an order that is already held is refused.
                Assert.Equal("ORDER_ALREADY_HOLDED", plugin.Run("BEGIN_PAYMENT", new { orderId = order.Id }).Value<string>("errorCode"));

                var cancelled = plugin.Run("CANCEL_PAYMENT", new { orderId = order.Id });

                Assert.True(cancelled.Value<bool>("success"), cancelled.ToString());
                // Checked without waiting: by the time CANCEL_PAYMENT answers, the hold is already
                // gone from the manager.
                Assert.Null(sessions.GetOrderSession(order.Id));
                // The front may accept the edit only a moment later, so the comment is retried
                // until it succeeds.
                Assert.True(WaitFor(() => Comment(order.Id, "edit at the front")));
                // Both commands need orderId; without it they report INVALID_INPUT.
                Assert.Equal("INVALID_INPUT", plugin.Run("BEGIN_PAYMENT", new { timeout = 60 }).Value<string>("errorCode"));
                Assert.Equal("INVALID_INPUT", plugin.Run("CANCEL_PAYMENT", new { }).Value<string>("errorCode"));

                // A station given as null is no station: the order is held here.
                var noStation = plugin.Run("BEGIN_PAYMENT", new { orderId = order.Id, station = (string)null, timeout = 60 });
                Assert.True(noStation.Value<bool>("success"), noStation.ToString());
                Assert.True(WaitFor(() => sessions.GetOrderSession(order.Id) != null));
            }
        }

        [Fact]
        public void PayAndClose_ClosesTheOrderWithThePluginsPaymentAndDiscount_OnceARequest()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var table = plugin.Front.Sections[0].Tables[0];
                var order = NewOrder(table, Product(plugin.Front, "Coffee"), Product(plugin.Front, "Tea"));
                // The same requestId is sent twice to show that a repeated request is answered
                // without paying again.
                var requestId = Guid.NewGuid();

                // 150 in the plug-in's payment type plus a 10 discount covers Coffee and Tea, 160
                // in all.
                var paid = plugin.Run("PAY_AND_CLOSE", new { orderId = order.Id, sum = 150, discount = 10 }, requestId);

                Assert.True(paid.Value<bool>("success"), paid.ToString());
                Assert.Equal(new[] { "Closed", "0" }, new[] { paid["data"].Value<string>("status"), paid["data"].Value<string>("sumToPay") });
                var closed = PluginContext.Operations.GetOrderById(order.Id);
                Assert.Equal(OrderStatus.Closed, closed.Status);
                // Payments are listed in the order they were added: the payment type first, then
                // the discount type.
                Assert.Equal(new[] { $"{ZenbeNo.PaymentType.Id} 150", $"{ZenbeNo.DiscountType.Id} 10" }, closed.Payments.Select(p => $"{p.Type.Id} {p.Sum}"));
                // Closing the order also releases the plug-in's hold on it.
                Assert.Null(plugin.Service<OrdersSessionsManager>("ordersSessionsManager").GetOrderSession(order.Id));

                // Same request id: the reply carries the order's current state under data.orders
                // instead of paying again.
                var repeated = plugin.Run("PAY_AND_CLOSE", new { orderId = order.Id, sum = 150, discount = 10 }, requestId);

                Assert.True(repeated.Value<bool>("success"), repeated.ToString());
                Assert.Equal($"{order.Id} Closed", repeated["data"]["orders"].Select(o => $"{o["id"]} {o["status"]}").Single());
                // Still only the two payments from the first request.
                Assert.Equal(2, PluginContext.Operations.GetOrderById(order.Id).Payments.Count);

                var other = NewOrder(table, Product(plugin.Front, "Tea"));
                // Tea costs 60, so a sum of 50 with no discount does not match the order and is
                // refused before any payment is added.
                Assert.Equal("SUM_MISMATCH", plugin.Run("PAY_AND_CLOSE", new { orderId = other.Id, sum = 50 }).Value<string>("errorCode"));
                Assert.Empty(PluginContext.Operations.GetOrderById(other.Id).Payments);

                // The burger is sold at another cash register: the order is split in two, each part
                // paid and closed; the discount covers the rest of the last part.
                var splitTable = plugin.Front.Sections[0].Tables[2];
                // Moving Burger to another point of sale is what makes PAY_AND_CLOSE split the
                // order by cash register.
                Product(plugin.Front, "Burger").PointOfSale = new PointOfSale { Name = "Kitchen register" };
                var split = NewOrder(splitTable, Product(plugin.Front, "Tea"), Product(plugin.Front, "Burger"));
                // Tea 60 plus Burger 300 is 360, covered by 340 paid and 20 discount.
                var splitPaid = plugin.Run("PAY_AND_CLOSE", new { orderId = split.Id, sum = 340, discount = 20 });

                Assert.True(splitPaid.Value<bool>("success"), splitPaid.ToString());
                // Both parts stay on the split table; sorting by Number puts the Tea part first.
                var parts = PluginContext.Operations.GetOrders(false, false).Where(o => o.Tables.Contains(splitTable)).OrderBy(o => o.Number);
                // Worked split: the Tea part takes 60 of the paid sum and no discount. The Burger
                // part takes the remaining 280 and the whole 20 discount, which covers the rest of
                // its 300.
                Assert.Equal(new[] { "Closed 60 0", "Closed 280 20" }, parts.Select(o =>
                    $"{o.Status} {o.Payments.Where(p => p.Type.Id == ZenbeNo.PaymentType.Id).Sum(p => p.Sum)} {o.Payments.Where(p => p.Type.Id == ZenbeNo.DiscountType.Id).Sum(p => p.Sum)}"));
            }
        }

        [Fact]
        public void Prepay_AddsThePaymentsAndExternalData_AndLeavesTheOrderOpen()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var table = plugin.Front.Sections[0].Tables[0];
                var order = NewOrder(table, Product(plugin.Front, "Coffee"), Product(plugin.Front, "Tea"));

                // The same 150 plus 10 as PAY_AND_CLOSE, but the order must stay open afterwards.
                var prepaid = plugin.Run("PREPAY", new { orderId = order.Id, sum = 150, discount = 10 });

                Assert.True(prepaid.Value<bool>("success"), prepaid.ToString());
                // sumToPay is 0 because the payments already cover the 160 the order owes, even
                // though it is not closed.
                Assert.Equal(new[] { "New", "0" }, new[] { prepaid["data"].Value<string>("status"), prepaid["data"].Value<string>("sumToPay") });
                var open = PluginContext.Operations.GetOrderById(order.Id);
                Assert.Equal(OrderStatus.New, open.Status);
                Assert.Equal(new[] { $"{ZenbeNo.PaymentType.Id} 150", $"{ZenbeNo.DiscountType.Id} 10" }, open.Payments.Select(p => $"{p.Type.Id} {p.Sum}"));
                // The prepaid sum and discount are also stored in the order's external data, as
                // strings, under the plug-in's keys.
                Assert.Equal("150", PluginContext.Operations.TryGetOrderExternalDataByKey(open, "Resto.Front.Api.ZenbeNo.Prepay"));
                Assert.Equal("10", PluginContext.Operations.TryGetOrderExternalDataByKey(open, "Resto.Front.Api.ZenbeNo.PrepayDiscount"));

                var other = NewOrder(table, Product(plugin.Front, "Tea"));
                // The same sum check as PAY_AND_CLOSE applies: 50 does not cover Tea's 60.
                Assert.Equal("SUM_MISMATCH", plugin.Run("PREPAY", new { orderId = other.Id, sum = 50 }).Value<string>("errorCode"));
                Assert.Empty(PluginContext.Operations.GetOrderById(other.Id).Payments);
            }
        }

        [Fact]
        public void GetAndCloseCurrentOrder_OnThisTerminal_PayTheOrderOnThePayScreenByQr()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var order = NewOrder(plugin.Front.Sections[0].Tables[0], Product(plugin.Front, "Coffee"), Product(plugin.Front, "Tea"));
                // CurrentScreen and OrderPayInfo are static, so the finally block must reset them
                // even when an assertion fails, or later tests would inherit them.
                try
                {
                    ZenbeNo.CurrentScreen = new OrderPayScreen(order);
                    // With the default payment info, GET_CURRENT_ORDER reports no order even
                    // though one is on the pay screen.
                    Assert.Empty(plugin.Run("GET_CURRENT_ORDER", new { })["data"]["order"]);
                    // Only the order on the pay screen is paid by QR; a payment with no order is silent.
                    Assert.True(new ObdatecPaymentProcessor().CanPaySilently(10, null, ZenbeNo.PaymentType.Id, null));

                    // The QR payment's Pay waits for the payment with these flags.
                    ObdatecPaymentProcessor.OrderPayInfo = new OrderPaymentInformation { wait_for_payment = true };
                    // With wait_for_payment set, block_order makes the command return the
                    // pay-screen order and mark the payment as started.
                    var current = plugin.Run("GET_CURRENT_ORDER", new { block_order = true });

                    Assert.Equal(order.Id.ToString(), current["data"]["order"].Value<string>("id"));
                    // 160 is the order's total of Coffee and Tea, with Tea at 60.
                    Assert.Equal(160, current["data"]["order"].Value<decimal>("sum"));
                    Assert.True(ObdatecPaymentProcessor.OrderPayInfo.payment_started);

                    // A sum that does not cover the order: the QR payment fails and nothing is paid.
                    var processor = new Thread(() => PayAsTheQrPaymentDoes(order.Id));
                    processor.Start();
                    // The sum of 100 leaves 60 of the 160 uncovered. The helper returns without
                    // paying, and its finally block clears the wait, so the command ends with
                    // PAYMENT_ERROR and all 160 still to pay.
                    var partly = plugin.Run("CLOSE_CURRENT_ORDER", new { sum = 100 });
                    processor.Join();
                    Assert.Equal(new[] { "False", "PAYMENT_ERROR", "160" }, new[] { partly.Value<string>("success"), partly.Value<string>("errorCode"), partly["data"].Value<string>("sumToPay") });

                    // A payment that never ends: the command gives up after the processor's two minutes.
                    ObdatecPaymentProcessor.OrderPayInfo = new OrderPaymentInformation { wait_for_payment = true };
                    // No helper runs here, so nothing clears the wait. The three-minute bound on
                    // Wait is longer than the processor's two-minute limit.
                    var waiting = Task.Run(() => plugin.Run("CLOSE_CURRENT_ORDER", new { sum = 160 }));
                    Assert.True(waiting.Wait(TimeSpan.FromMinutes(3)), "CLOSE_CURRENT_ORDER still waits");
                    Assert.Equal("PAYMENT_ERROR", waiting.Result.Value<string>("errorCode"));

                    // A fresh info object clears the paid, started and success flags left by the
                    // previous attempts.
                    ObdatecPaymentProcessor.OrderPayInfo = new OrderPaymentInformation { wait_for_payment = true };
                    processor = new Thread(() => PayAsTheQrPaymentDoes(order.Id));
                    processor.Start();
                    // 160 matches what is owed, so the helper pays through the front and closes
                    // the order while the command waits.
                    var closed = plugin.Run("CLOSE_CURRENT_ORDER", new { sum = 160 });
                    processor.Join();

                    Assert.True(closed.Value<bool>("success"), closed.ToString());
                    Assert.Equal(new[] { order.Id.ToString(), "Closed", "0" }, new[] { "paidOrderId", "orderStatus", "sumToPay" }.Select(k => closed["data"].Value<string>(k)));
                    // The command records the sum it was given as the paid amount.
                    Assert.Equal(160, ObdatecPaymentProcessor.OrderPayInfo.paid);
                }
                finally
                {
                    ZenbeNo.CurrentScreen = null;
                    // Puts back a default info object so that the next test sees no pending
                    // payment.
                    ObdatecPaymentProcessor.OrderPayInfo = new OrderPaymentInformation();
                }
            }
        }

        /// <summary>
        /// The part of ObdatecPaymentProcessor.Pay, which needs WPF: once the paid sum is set, it
        /// returns if the sum is what the order owes, the front processes the payment and closes
        /// the order, and the waiting ends; another sum fails the payment.
        /// </summary>
        private static void PayAsTheQrPaymentDoes(Guid orderId)
        {
            // Every exit goes through the finally block, so the waiting command is always
            // released, whether the payment is made, refused or throws.
            try
            {
                // paid is set by CLOSE_CURRENT_ORDER. If it is not set within 10 s, nothing is
                // paid.
                if (!WaitFor(() => ObdatecPaymentProcessor.OrderPayInfo.paid > 0))
                    return;
                var owed = PluginContext.Operations.GetOrderById(orderId);
                // Compares against what is still owed, the result sum minus payments already
                // processed, and allows a difference under 1. For example, 100 against 160 owed
                // differs by 60, so the method returns without paying.
                if (Math.Abs(ObdatecPaymentProcessor.OrderPayInfo.paid - (owed.ResultSum - owed.ProcessedPaymentsSum)) >= 1)
                    return;
                // The success flag is raised before the payment is added, while the command is
                // still waiting.
                ObdatecPaymentProcessor.OrderPayInfo.payment_succesful = true;
                var operations = PluginContext.Operations;
                var credentials = operations.AuthenticateByPin("");
                // The order is read again for each call so that each operation works on the
                // current version of the order.
                operations.AddExternalPaymentItem(ObdatecPaymentProcessor.OrderPayInfo.paid, false, null, null, ZenbeNo.PaymentType, operations.GetOrderById(orderId), credentials);
                operations.PayOrder(operations.GetOrderById(orderId), false, credentials, null);
            }
            finally
            {
                // Clearing this flag is what ends CLOSE_CURRENT_ORDER's wait.
                ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment = false;
            }
        }

        /// <summary>Changes the order's comment at the front; false while the order is held elsewhere.</summary>
        private static bool Comment(Guid orderId, string comment)
        {
            try
            {
                // Uses the front's own operations and not a held session, so the call fails while
                // the plug-in holds the order.
                PluginContext.Operations.ChangeOrderComment(comment, PluginContext.Operations.GetOrderById(orderId), PluginContext.Operations.AuthenticateByPin(""));
                return true;
            }
            catch (EntityAlreadyInUseException)
            {
                return false;
            }
        }
    }
}
