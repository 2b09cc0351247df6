/*
 * Checks the plug-in's background services through what they send to the simulated cloud server
 * and what they write to the log. Covered are session reports on cafe session close, trouble
 * reports, order-change webhooks that survive an unreachable server, timeout cleanup of unpaid
 * orders, stop-list uploads after a restart, and the discount payment type. Orders are made with
 * CREATE_ORDER and then paid or changed through the session in which the plug-in holds them. Watch
 * gives the bounded polling on received calls and on the log, reading only what was written after
 * a recorded offset.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Orders;
using Resto.Front.Api.ZenbeNo.SessionReport;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Troubles;
using Resto.Front.Api.ZenbeNo.Troubles.Enums;
using Xunit;
using Entry = Resto.Front.Api.ZenbeNo.ZenbeNo;
using PluginSettings = Resto.Front.Api.ZenbeNo.Properties.Settings;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    [Collection(CloudServerCollection.Name)]
    public class ServicesTests
    {
        private readonly CloudServerFixture cloud;

        public ServicesTests(CloudServerFixture cloud) => this.cloud = cloud;

        [Fact]
        public void ClosingTheCafeSession_ReportsItsClosedOrders_WithTheQrTypeSumsAndCounts()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                // Set before the report manager is built, so the manager starts with the socket
                // connection on.
                PluginSettings.Default.connect_to_socket = true;
                // The manager is given the plug-in's payment type as the type whose orders and
                // sums it counts apart; disposing it ends its work at the end of the block.
                using (new SessionReportManager(plugin.Service<SettingsManager>("settingsManager"), Entry.PaymentType))
                {
                    var byQr = CreateOrder(plugin, "Tea");
                    // Placed on the second table so that the two orders do not share a table.
                    var byCash = CreateOrder(plugin, "Burger", 1);
                    Pay(plugin, byQr, Entry.PaymentType);
                    // Paid in a front type other than the plug-in's, so it counts in the totals
                    // but not in the type figures.
                    Pay(plugin, byCash, plugin.Front.PaymentTypes.First(t => t.Name == "Cash"));

                    plugin.Front.CloseCafeSession();

                    // Earlier reports may also reach the server, so the match waits for one that
                    // lists the QR order. The null-conditional operators skip calls without a body
                    // or without orders.
                    var report = Watch.Received(cloud, "/api/sessionReport/plugin", r => r["body"]?["orders"]?.Any(o => (string)o["orderId"] == byQr) == true)?["body"];
                    Assert.NotNull(report);
                    Assert.Equal(new[] { byQr, byCash }.OrderBy(x => x), report["orders"].Select(o => (string)o["orderId"]).OrderBy(x => x));
                    // Two closed orders, one of them in the plug-in's type. The result sum is Tea
                    // 60 plus Burger 300, which is 360, and the type sum is Tea's 60.
                    Assert.Equal((2, 1, 360m, 60m), ((int)report["ordersCount"], (int)report["typeOrdersCount"], (decimal)report["resultSum"], (decimal)report["typeSum"]));
                }
            }
        }

        [Fact]
        public void AddTrouble_ReachesTheService()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                // The Guid makes the description unique, so the match cannot pick up a trouble
                // sent by another test.
                var description = "trouble " + Guid.NewGuid();
                plugin.Service<TroubleManager>("troubleManager").AddTrouble(PluginTroubleType.Unknown, description);

                var call = Watch.Received(cloud, "/api/trouble/plugin", r => (string)r["body"]?["description"] == description);
                Assert.NotNull(call);
                // The trouble is sent with PUT and carries the crmId the harness is set up with.
                Assert.Equal(("PUT", "1001"), ((string)call["method"], (string)call["body"]["crmId"]));
            }
        }

        [Fact]
        public void AChangeOfACreatedOrder_ReachesTheWebhook()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var id = CreateOrder(plugin, "Tea");
                // The order must be changed through the plug-in's own session, because the plug-in
                // holds it.
                var session = Held(plugin, id);

                // While the service cannot be reached, the change is kept and sent once it can.
                var settings = plugin.Service<SettingsManager>("settingsManager");
                var server = settings.WebSocketServer;
                // The log offset is taken first, so only lines written after the switch are
                // searched.
                var log = Watch.LogLength();
                // Points the settings at a server that cannot be reached, so the notification for
                // the next change fails and is kept.
                typeof(SettingsManager).GetProperty(nameof(SettingsManager.WebSocketServer)).SetValue(settings, "ws://cloud.test:1");
                // Billing the held order is the change whose notification must be delivered.
                session.BillOrder(session.GetOrderById(Guid.Parse(id)), 0, CredentialsHelper.GetCredentials());
                Assert.True(Watch.Until(() => Watch.LogSince(log).Contains("Order change notification was not sent")));
                // Restoring the real server lets the kept change be sent; the webhook below must
                // still arrive with status Bill.
                typeof(SettingsManager).GetProperty(nameof(SettingsManager.WebSocketServer)).SetValue(settings, server);

                Assert.NotNull(Watch.Received(cloud, "/api/webhook/plugin", r => (string)r["body"]?["order"]?["id"] == id && (string)r["body"]["order"]["status"] == "Bill"));
            }
        }

        [Fact]
        public void AnUnpaidOrderWithATimeout_IsDeleted_AndADeliveryIsCancelledWithTheNamedCause()
        {
            // The configured name picks which delivery cancel cause the timeout cleanup uses.
            using (var plugin = new PluginHarness(cloud, configure: s => s.prepay_delivery_cancel_clause_name = "No prepayment"))
            {
                // Putting another cause first shows that the cause is chosen by its name and not
                // by its position.
                plugin.Front.CancelCauses.Insert(0, new DeliveryCancelCause { Name = "Client refused" });
                // A one-second timeout on an unpaid table order.
                var table = CreateOrder(plugin, "Tea", timeout: 1);
                var delivery = plugin.Run("CREATE_ORDER", new
                {
                    delivery = true, timeout = 1, customer = new { name = "Dana", phone = "+10000000077" },
                    items = new[] { new { type = "Product", productId = plugin.Front.Products.First(p => p.Name == "Tea").Id, amount = 1 } }
                });
                Assert.True(delivery.Value<bool>("success"), delivery.ToString());
                var deliveryId = Guid.Parse(delivery["data"].Value<string>("id"));

                // Both outcomes are awaited together: the table order is deleted, and the delivery
                // gets a cancel time.
                Assert.True(Watch.Until(() => PluginContext.Operations.GetOrderById(Guid.Parse(table)).Status == OrderStatus.Deleted
                    && PluginContext.Operations.TryGetDeliveryOrderById(deliveryId).CancelTime != null));
                Assert.Equal("No prepayment", PluginContext.Operations.TryGetDeliveryOrderById(deliveryId).CancelCause.Name);
            }
        }

        [Fact]
        public void OpenDeliveryAndTablelessOrders_StayOutOfTheTableCache_AtStartUpAndCafeSessionOpening()
        {
            // Stop-list push is on, and the random upload delay may be zero, so uploads after
            // start-up can come quickly.
            using (var plugin = new PluginHarness(cloud, configure: s => { s.stopList_push_enabled = true; s.start_upload_random_delay_min = 0; }))
            {
                // An open order without a table, made on the front, stays out of the cache too.
                var session = PluginContext.Operations.CreateEditSession();
                // An empty table list gives an order with no table.
                var tableless = session.CreateOrder(new List<ITable>(), true, false, null);
                session.AddOrderProductItem(1, plugin.Front.Products.First(p => p.Name == "Tea"), tableless, null, null, OrderItemCourse.AllSamePriority, null);
                PluginContext.Operations.SubmitChanges(session, CredentialsHelper.GetCredentials());

                var log = Watch.LogLength();
                // The long timeout keeps the delivery open for the rest of the test.
                var delivery = plugin.Run("CREATE_ORDER", new
                {
                    delivery = true, timeout = 3000, customer = new { name = "Finn", phone = "+10000000666" },
                    items = new[] { new { type = "Product", productId = plugin.Front.Products.First(p => p.Name == "Burger").Id, amount = 1 } }
                });
                Assert.True(delivery.Value<bool>("success"), delivery.ToString());

                // The services start again on the main terminal while the delivery order is open.
                using (new PluginHarness(plugin, plugin.Front.MainTerminal))
                {
                    // The highest upload counter n seen so far; DefaultIfEmpty gives 0 when no
                    // upload has come yet.
                    var before = cloud.Received("/api/stoplist/plugin").Select(r => (int)r["n"]).DefaultIfEmpty(0).Max();
                    plugin.Front.CloseCafeSession();
                    plugin.Front.OpenCafeSession();
                    // Only an upload with a higher counter proves the session reopening sent the
                    // stop list again.
                    Assert.NotNull(Watch.Received(cloud, "/api/stoplist/plugin", r => (int)r["n"] > before));
                }

                // Nothing from the delivery creation onward may log an error, including the
                // start-up and session reopening with these orders open.
                Assert.DoesNotContain("] ERROR", Watch.LogSince(log));
            }
        }

        [Fact]
        public void TheDiscountPaymentType_IsRegistered_AndRefusesToBeAddedByHand()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                Assert.NotNull(Entry.DiscountType);
                // Collecting data for the discount type by hand must throw, so this type can only
                // be added by the plug-in's commands.
                Assert.Throws<PaymentActionFailedException>(() => new ObdatecDiscountPaymentProcessor()
                    .CollectData(Guid.Empty, Entry.DiscountType.Id, plugin.Front.CurrentUser, plugin.Front.Printer, plugin.Front.ViewManager, null));
            }
        }

        /// <summary>
        /// table is an index into the first section's tables. A null timeout is sent as null, and
        /// such orders are not subject to the timeout deletion.
        /// </summary>
        private static string CreateOrder(PluginHarness plugin, string product, int table = 0, int? timeout = null)
        {
            var created = plugin.Run("CREATE_ORDER", new
            {
                tableIds = new[] { plugin.Front.Sections[0].Tables[table].Id },
                timeout,
                items = new[] { new { type = "Product", productId = plugin.Front.Products.First(p => p.Name == product).Id, amount = 1 } }
            });
            Assert.True(created.Value<bool>("success"), created.ToString());
            return created["data"].Value<string>("id");
        }

        /// <summary>The session in which CREATE_ORDER holds the order, as the payment commands use it.</summary>
        private static IOperationService Held(PluginHarness plugin, string orderId)
        {
            IOperationService session = null;
            // The hold appears asynchronously after CREATE_ORDER, so the lookup is retried for up
            // to 15 s; the assertion fails if it never comes.
            Assert.True(Watch.Until(() => (session = plugin.Service<OrdersSessionsManager>("ordersSessionsManager").GetOrderSession(Guid.Parse(orderId))) != null));
            return session;
        }

        private static void Pay(PluginHarness plugin, string orderId, IPaymentType type)
        {
            var session = Held(plugin, orderId);
            var order = session.GetOrderById(Guid.Parse(orderId));
            // Pays the full result sum in the given type, so the order can be closed at once.
            session.AddExternalPaymentItem(order.ResultSum, false, null, null, type, order, CredentialsHelper.GetCredentials());
            // The order is read again because adding the payment changed it.
            session.PayOrder(session.GetOrderById(order.Id), false, CredentialsHelper.GetCredentials(), null);
        }
    }

    /// <summary>Bounded waits on what the plug-in sends and logs.</summary>
    internal static class Watch
    {
        /// <summary>
        /// Polls every 200 ms until the condition holds or the time runs out. The condition is
        /// evaluated once more at the end, so the result is true when it holds at that final check.
        /// </summary>
        public static bool Until(Func<bool> condition, int timeoutSeconds = 15)
        {
            var deadline = DateTime.UtcNow.AddSeconds(timeoutSeconds);
            while (!condition() && DateTime.UtcNow < deadline)
                Thread.Sleep(200);
            return condition();
        }

        /// <summary>The first call under path that matches, waited for; null when none comes.</summary>
        public static JToken Received(CloudServerFixture cloud, string path, Func<JToken, bool> match, int timeoutSeconds = 15)
        {
            JToken found = null;
            // The assignment inside the lambda keeps the first matching call from the last poll,
            // so the caller gets it without another lookup.
            Until(() => (found = cloud.Received(path).FirstOrDefault(match)) != null, timeoutSeconds);
            return found;
        }

        /// <summary>
        /// Returns 0 when there is no log file yet, so LogSince then reads from the start.
        /// </summary>
        public static long LogLength() => File.Exists(Log.FilePath) ? new FileInfo(Log.FilePath).Length : 0;

        public static string LogSince(long offset)
        {
            // ReadWrite sharing lets the file be read while the plug-in keeps it open for writing.
            using (var file = new FileStream(Log.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // Skips everything before the offset taken by LogLength, so only lines written
                // since then are returned.
                file.Seek(offset, SeekOrigin.Begin);
                using (var reader = new StreamReader(file, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
    }
}
