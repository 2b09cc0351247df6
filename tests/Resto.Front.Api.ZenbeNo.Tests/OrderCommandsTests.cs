/*
 * Exercises the plug-in's CREATE_ORDER and GET_ORDER commands end to end against a simulated front
 * and cloud server, each test in its own PluginHarness. Commands go in through plugin.Run as
 * anonymous objects and come back as JSON with success, errorCode and data. The results are
 * checked against that JSON and against the front's own order state read through
 * PluginContext.Operations. The helpers at the end build orders directly on the front, as a
 * cashier would, and poll for state the plug-in reaches asynchronously. PaymentCommandsTests
 * reuses these helpers through a static import.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.StandIn;
using Resto.Front.Api.ZenbeNo.Orders;
using Xunit;

namespace Resto.Front.Api.ZenbeNo.Tests
{
    /// <summary>
    /// Shares the cloud server fixture with the other test classes in the collection, so these
    /// tests never run in parallel with them.
    /// </summary>
    [Collection(CloudServerCollection.Name)]
    public class OrderCommandsTests
    {
        private readonly CloudServerFixture cloud;

        public OrderCommandsTests(CloudServerFixture cloud) => this.cloud = cloud;

        [Fact]
        public void CreateOrder_ForATableWithModifiersASizeAndACompound_IsReturnedByGetOrder()
        {
            // Disposing the harness at the end of the using block ends the plug-in's run, so the
            // next test starts afresh.
            using (var plugin = new PluginHarness(cloud))
            {
                var front = plugin.Front;
                var coffee = Product(front, "Coffee");
                var sauces = front.Menu.ProductGroups.First(g => g.Name == "Sauces");

                // One order on two tables with three kinds of line. Burger has two modifiers, and
                // Ketchup names its sauce group. Coffee is ordered in its second size. The
                // Compound line joins two pizza halves and carries a shared modifier. The discount
                // recalculation pause is zero.
                var created = plugin.Run("CREATE_ORDER", new
                {
                    tableIds = new[] { front.Sections[0].Tables[0].Id, front.Sections[0].Tables[1].Id },
                    calculateDiscountsPause = 0,
                    items = new object[]
                    {
                        new
                        {
                            type = "Product", productId = Product(front, "Burger").Id, amount = 1,
                            modifiers = new object[] { new { productId = Product(front, "Cheese").Id, amount = 1 }, new { productId = Product(front, "Ketchup").Id, amount = 2, productGroupId = sauces.Id } }
                        },
                        new { type = "Product", productId = coffee.Id, amount = 2, productSizeId = ((ProductScale)coffee.Scale).Sizes[1].Id },
                        new
                        {
                            type = "Compound", amount = 1,
                            primaryComponent = new { productId = Product(front, "Margherita").Id },
                            secondaryComponent = new { productId = Product(front, "Pepperoni").Id },
                            modifiers = new[] { new { productId = Product(front, "Cheese").Id, amount = 1 } }
                        },
                    }
                });
                Assert.True(created.Value<bool>("success"), created.ToString());
                var orderId = created["data"].Value<string>("id");

                // Reads the order back by id, which is one of GET_ORDER's two lookups; the other
                // is by table.
                var found = plugin.Run("GET_ORDER", new { orderId });

                Assert.True(found.Value<bool>("success"), found.ToString());
                var order = found["data"]["orders"].Single();
                Assert.Equal(orderId, order.Value<string>("id"));
                // Tables are not in the JSON, so the order's tables are checked on the front
                // itself.
                Assert.Equal(front.Sections[0].Tables.Take(2), PluginContext.Operations.GetOrderById(Guid.Parse(orderId)).Tables);
                Assert.Equal(new[] { "Burger", "Coffee", "Margherita", "Pepperoni" }, order["items"].Select(i => i.Value<string>("name")));
                // Each modifier prints as its name and quantity, so Ketchup at amount 2 reads
                // "Ketchup 2".
                Assert.Equal(new[] { "Cheese 1", "Ketchup 2" }, order["items"][0]["modifiers"].Select(m => $"{m["name"]} {m["quantity"]}"));
                // 150 is the price of the chosen second Coffee size, not of Coffee's default size.
                Assert.Equal(150, order["items"][1].Value<decimal>("price"));
                // Cheese, given on the compound line, is reported under the compound's
                // commonModifiers rather than under either half.
                Assert.Equal("Cheese", order["items"][2]["compound"]["commonModifiers"].Single().Value<string>("name"));
                // Worked sum: Burger 300, plus Cheese 30, plus two Ketchup at 10 each, gives 350.
                // Two Coffees at 150 give 300. The compound is Margherita 400 plus Pepperoni 500
                // plus Cheese 30, which is 930. The order total is 1580.
                Assert.Equal((300 + 30 + 2 * 10) + 2 * 150 + (400 + 500 + 30), order.Value<decimal>("sum"));

                // A deleted modifier of a product is no longer reported, as for compound components.
                var burger = (IOrderProductItem)PluginContext.Operations.GetOrderById(Guid.Parse(orderId)).Items[0];
                ((ModifierItem)burger.AssignedModifiers[1]).Deleted = true;
                // Reads the order a second time after marking Ketchup deleted on the front's item,
                // with no change sent through the plug-in.
                var modifiers = plugin.Run("GET_ORDER", new { orderId })["data"]["orders"][0]["items"][0]["modifiers"];
                Assert.Equal(new[] { "Cheese 1" }, modifiers.Select(m => $"{m["name"]} {m["quantity"]}"));
            }
        }

        [Fact]
        public void CreateOrder_DeliveryForANewClient_ThenItsEdit()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var tea = Product(plugin.Front, "Tea");
                // The customer is an anonymous object so that the same name and phone can be sent
                // again in the edit and matched against the front's clients.
                var customer = new { name = "Dana", phone = "+10000000777" };
                var created = plugin.Run("CREATE_ORDER", new
                {
                    delivery = true, customer, calculateDiscountsPause = 0,
                    items = new[] { new { type = "Product", productId = tea.Id, amount = 2 }, new { type = "Product", productId = Product(plugin.Front, "Burger").Id, amount = 1 } }
                });

                Assert.True(created.Value<bool>("success"), created.ToString());
                var orderId = Guid.Parse(created["data"].Value<string>("id"));
                // Single throws unless exactly one client has this phone, so the assertion also
                // proves the client was created once.
                var client = plugin.Front.Clients.Single(c => c.Phones.Single().PhoneValue == customer.phone);
                Assert.Equal("Dana", client.Name);
                var delivery = (DeliveryOrder)PluginContext.Operations.GetOrderById(orderId);
                Assert.Equal(new[] { client.Id }, delivery.CustomerIds);
                // Two Teas at 60 and one Burger at 300 give 420.
                Assert.Equal(2 * 60 + 300, delivery.ResultSum);

                // The plug-in holds a created order; the edit goes through that hold.
                Assert.True(WaitFor(() => plugin.Service<OrdersSessionsManager>("ordersSessionsManager").GetOrderSession(orderId) != null));
                // positionId from the create response ties the edit's Tea line to the existing
                // line instead of adding a new one.
                var teaPosition = created["data"]["items"].First(i => i.Value<string>("name") == "Tea").Value<string>("positionId");
                // Passing orderId turns CREATE_ORDER into an edit. The items list is the full new
                // content: it holds only Tea, so the Burger line goes away.
                var edited = plugin.Run("CREATE_ORDER", new
                {
                    orderId, delivery = true, customer, calculateDiscountsPause = 0, comment = "Ring twice",
                    items = new[] { new { type = "Product", productId = tea.Id, amount = 3, positionId = teaPosition } }
                });

                Assert.True(edited.Value<bool>("success"), edited.ToString());
                Assert.Equal(new[] { $"Tea 3 {teaPosition}" }, edited["data"]["items"].Select(i => $"{i["name"]} {i["quantity"]} {i["positionId"]}"));
                // Only three Teas remain, so the sum is 3 × 60 = 180.
                Assert.Equal(3 * 60, PluginContext.Operations.GetOrderById(orderId).ResultSum);
                Assert.Equal("Ring twice", PluginContext.Operations.GetOrderById(orderId).Comment);
                // Sending the same customer again reuses the existing client rather than adding a
                // second one.
                Assert.Single(plugin.Front.Clients);
            }
        }

        [Fact]
        public void CreateOrder_RefusesAStoppedProductAndAnEmptyOrder()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var tea = Product(plugin.Front, "Tea");
                // A stop-list amount of zero makes Tea unavailable for the coming order.
                plugin.Front.SetStopListAmount(tea, null, 0);
                // Coffee is available and Tea is stopped. The whole order is refused, and the
                // error data lists only the stopped product.
                var stopped = plugin.Run("CREATE_ORDER", new
                {
                    tableIds = new[] { plugin.Front.Sections[0].Tables[0].Id },
                    items = new[] { new { type = "Product", productId = Product(plugin.Front, "Coffee").Id, amount = 1 }, new { type = "Product", productId = tea.Id, amount = 1 } }
                });
                // An empty items array is refused separately with EMPTY_ORDER.
                var empty = plugin.Run("CREATE_ORDER", new { tableIds = new[] { plugin.Front.Sections[0].Tables[0].Id }, items = new object[0] });

                Assert.Equal("PRODUCT_STOPPED", stopped.Value<string>("errorCode"));
                Assert.Equal(new[] { "Tea" }, stopped["data"].Select(p => p.Value<string>("productName")));
                Assert.Equal("EMPTY_ORDER", empty.Value<string>("errorCode"));
                // Neither refused request leaves an order on the front.
                Assert.Empty(PluginContext.Operations.GetOrders(true, false));
            }
        }

        [Fact]
        public void GetOrder_ByTableKeepsTheRequestedStatuses_AndNeedsAKnownOrderOrTable()
        {
            using (var plugin = new PluginHarness(cloud))
            {
                var table = plugin.Front.Sections[0].Tables[1];
                var open = NewOrder(table, Product(plugin.Front, "Tea"));
                var billed = NewOrder(table, Product(plugin.Front, "Coffee"));
                // An order with no products, so it can be closed by PayOrder without adding any
                // payment.
                var closed = NewOrder(table);
                var credentials = PluginContext.Operations.AuthenticateByPin("");
                PluginContext.Operations.BillOrder(billed, 60, credentials);
                PluginContext.Operations.PayOrder(closed, false, credentials, null);

                // Declared outside the lambda so the last polled result is still available for the
                // assertions and the failure message.
                JToken orders = null;
                // Only orders in the New and Bill statuses are asked for, so the closed order of
                // the same table must not appear. The poll waits up to 10 s for the plug-in to see
                // the billing.
                Assert.True(WaitFor(() => (orders = plugin.Run("GET_ORDER", new { tableId = table.Id, status = new[] { "new", "bill" } })["data"]["orders"]).Count() == 2));
                // Both sides are sorted because GET_ORDER gives no order for the orders it
                // returns.
                Assert.Equal(new[] { $"{open.Id} New", $"{billed.Id} Bill" }.OrderBy(o => o), orders.Select(o => $"{o["id"]} {o["status"]}").OrderBy(o => o));

                // Deleting one order of the table keeps the table's other orders; a later order joins them.
                PluginContext.Operations.DeleteOrder(PluginContext.Operations.GetOrderById(open.Id), credentials);
                var later = NewOrder(table, Product(plugin.Front, "Tea"));
                // Again exactly two orders: the deleted one drops out and the new one joins the
                // billed one.
                Assert.True(WaitFor(() => (orders = plugin.Run("GET_ORDER", new { tableId = table.Id, status = new[] { "new", "bill" } })["data"]["orders"]).Count() == 2), orders.ToString());
                Assert.Equal(new[] { $"{later.Id} New", $"{billed.Id} Bill" }.OrderBy(o => o), orders.Select(o => $"{o["id"]} {o["status"]}").OrderBy(o => o));

                // A request with neither orderId nor tableId is invalid input.
                Assert.Equal("INVALID_INPUT", plugin.Run("GET_ORDER", new { status = new[] { "new" } }).Value<string>("errorCode"));
                // A fresh Guid matches no order.
                Assert.Equal("ORDER_NOT_FOUND", plugin.Run("GET_ORDER", new { orderId = Guid.NewGuid() }).Value<string>("errorCode"));
            }
        }

        /// <summary>
        /// First throws when the front has no product of that name, which fails the test at once.
        /// </summary>
        internal static Product Product(StandInFront front, string name) => front.Products.First(p => p.Name == name);

        /// <summary>An order made on the front itself, as a cashier would, with one of each product.</summary>
        internal static IOrder NewOrder(ITable table, params Product[] products)
        {
            // The order and its items are built in one edit session and only take effect when
            // SubmitChanges commits them.
            var session = PluginContext.Operations.CreateEditSession();
            var order = session.CreateOrder(new List<ITable> { table }, false, false, null);
            foreach (var product in products)
                session.AddOrderProductItem(1, product, order, null, null, OrderItemCourse.AllSamePriority, null);
            // GetOrder on the submit result returns the committed form of the order, which is what
            // callers later look up by id.
            return PluginContext.Operations.SubmitChanges(session, PluginContext.Operations.AuthenticateByPin("")).GetOrder(order);
        }

        /// <summary>Waits until the condition holds, for 10 s at most.</summary>
        internal static bool WaitFor(Func<bool> condition)
        {
            // The deadline is in UTC so local clock changes cannot stretch or cut the wait.
            var deadline = DateTime.UtcNow.AddSeconds(10);
            // The condition is checked before the deadline, so a condition that already holds
            // returns true at once. A false result means the 10 s passed without it holding; the
            // caller decides whether that fails the test.
            while (!condition())
            {
                if (DateTime.UtcNow > deadline)
                    return false;
                Thread.Sleep(50);
            }
            return true;
        }
    }
}
