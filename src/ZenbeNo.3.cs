/*
 * A front plugin that keeps an in-memory map from table id to order ids, exposed through
 * GetAllOrders. Order-change notifications are queued as OrderAction items, and one background
 * loop applies them to the map. The constructor registers a payment processor, menu buttons and
 * notification handlers, pushing each disposable onto a stack that Dispose unwinds before it
 * completes the queue. The map is seeded from current orders before the loop starts and is cleared
 * when the cafe session closes. A 15-second timer restarts the websocket when it is not open; the
 * setup button trades a code for settings over that socket, and bill printing adds a QR code built
 * from them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using Newtonsoft.Json;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.Cheques;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.ZenbeNo.Properties;
using Resto.Front.Api.UI;
using ITask = System.Threading.Tasks.Task;
using Timer = System.Threading.Timer;
namespace Resto.Front.Api.ZenbeNo
{
    [PluginLicenseModuleId(21016318)]
    public class ZenbeNo : IFrontPlugin, IDisposable
    {
        /// <summary>
        /// A stack, so Dispose releases items in reverse order of registration and the socket,
        /// pushed first, goes last.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        private Websocket socket;
        public void Dispose()
        {
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
            // Lets the consuming loop in Processing end once queued actions are drained.
            handleOrders.CompleteAdding();
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
        }
        
        internal static readonly string PluginName = "ObdatecQr";
        /// <summary>
        /// Looked up again on each access; null when no active payment type matches.
        /// </summary>
        public static IPaymentType PaymentType => PluginContext.Operations.GetActivePaymentTypes("ObdatecQrPayment").FirstOrDefault();
        /// <summary>
        /// Evaluated once when the class is first used, so tables created afterwards are not in
        /// this list; FillOrders uses it to keep only known tables.
        /// </summary>
        public static List<Guid> tables = PluginContext.Operations.GetRestaurantSections().SelectMany(a => a.Tables).Select(a => a.Id).ToList();
        /// <summary>
        /// Written by Processing and FillOrders, read by GetAllOrders; cleared on cafe session
        /// closing.
        /// </summary>
        public static ConcurrentDictionary<Guid, List<Guid>> tableOrders = new ConcurrentDictionary<Guid, List<Guid>>();
        /// <summary>
        /// Producer is OrderChanged, single consumer is Processing.
        /// </summary>
        private BlockingCollection<OrderAction> handleOrders = new BlockingCollection<OrderAction>();
        public ZenbeNo()
        {

            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            subscriptions = new Stack<IDisposable>();

            socket = new Websocket(Settings.Default.websocket_server);

            // Not awaited; if it fails, the timer callback retries while the socket is not open.
            socket.InitAsync().LogExceptions();
            subscriptions.Push(socket);

           
            var processor = new ObdatecPaymentProcessor();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(processor));
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - настройка", Connect));
            subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - показать информацию", ctx => { ctx.Item1.ShowOkPopup("OBDATEC", Settings.Default.text); }));
            subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(OrderChanged));
            subscriptions.Push(PluginContext.Notifications.BillChequePrinting.Subscribe(BillChequePrinting));

            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(ctx =>
            {
                PluginContext.Log.Info("Очищаем кеш");
                tableOrders.Clear();
            }));
            // Handlers are already subscribed, so changes during seeding are queued and applied
            // after it once HandleOrders starts the consumer.
            FillOrders();
            // First fires 15 seconds after construction, then every 15 seconds; disposing it
            // through the stack stops it.
            subscriptions.Push(new Timer(callback, null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(15)));
            HandleOrders();
        }

        private void callback(object state)
        {
            try
            {
                var state2 = socket.State;
                PluginContext.Log.Info($"Socket state is {state2}");
                // Any state but Open, including Connecting, starts a new initialisation.
                if (socket.State != WebSocketState.Open)
                {
                    socket.InitAsync().LogExceptions();
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }


        /// <summary>
        /// Returning null leaves the bill unchanged; otherwise the elements built here are printed
        /// after the footer.
        /// </summary>
        private BillCheque BillChequePrinting(Guid orderId)
        {
            // No QR is added when printing is off or no URL is set.
            if (!Properties.Settings.Default.print_precheque || string.IsNullOrWhiteSpace(Properties.Settings.Default.precheque_url))
            {
                return null;
            }

            XElement after = new XElement("doc");
            after.Add(new XElement("center", "Obdatec Мейрамханалар"));
            after.Add(new XElement("center", "шот төлеу және шайпұл беру"));
            // The order id is appended with no separator, so the saved URL must end where the id
            // belongs.
            after.Add(new XElement("qrcode", Settings.Default.precheque_url + orderId));
            after.Add(new XElement("center", "Obdatec Рестораны"));
            after.Add(new XElement("center", "оплата счета и чаевые"));

            return new BillCheque()
            {
                AfterFooter = after
            };
        }

        private void HandleOrders()
        {
            // Not awaited or kept; Processing blocks on the queue for the plugin's lifetime.
            Task.Run(Processing);
        }

        private void FillOrders()
        {
            PluginContext.Log.Info("Запрашиваем заказы с кеша");
            // Groups by the first table of each order; orders with no table, such as deliveries,
            // are left out.
            var orders = PluginContext.Operations.GetOrders(false, true).Where(x => x.Tables.Any()).ToList().GroupBy(x => x.Tables.First().Id).Where(g => tables.Contains(g.Key));
            foreach (var g in orders)
            {
                tableOrders[g.Key] = new List<Guid>(g.Select(o => o.Id));
            }
        }

        private void OrderChanged(EntityChangedEventArgs<Resto.Front.Api.Data.Orders.IOrder> args)
        {
            try
            {
                // Tables[0] throws for an order with no tables; the exception is caught and
                // logged, and the later checks in this try are then skipped.
                if (!(args.Entity.OrderType is IDeliveryOrder))
                {
                    handleOrders.Add(new OrderAction() { OrderId = args.Entity.Id, TableId = args.Entity.Tables[0].Id, IsDeleted = false });
                }

                if (args.EventType == EntityEventType.Inserted && args.Entity.Status == OrderStatus.Closed)
                {
                    // TableId stays Guid.Empty, which never matches a key in Processing, so the
                    // order is looked up and filed under its first table.
                    handleOrders.Add(new OrderAction() { OrderId = args.Entity.Id, IsDeleted = false });
                }

                if (args.EventType == EntityEventType.Deleted)
                {
                    // Queued after any action added above, so Processing applies the delete last.
                    handleOrders.Add(new OrderAction() { OrderId = args.Entity.Id, IsDeleted = true });
                }
            }
            catch (Exception e)
            {
                PluginContext.Log.Error(e.ToString());
            }
        }

        private void Connect((IViewManager viewManager, IReceiptPrinter localReceiptPrinter) context)
        {
            // Numeric input is limited to six digits, 100000 to 999999; the card slider lets a
            // swipe supply the code instead.
            var result = context.viewManager.ShowExtendedInputDialog("Obdatec настройка", $"Введите код получения настроек или отсканируйте выданный QR код\r\nТекущий статус: {(string.IsNullOrEmpty(Settings.Default.obdatec_code) ? "Не настроен" : "Настроено")}",
                new ExtendedInputDialogSettings()
                {
                    NumericInputMode = NumericInputMode.Integer,
                    TabTitleNumericString = "Код",
                    MinDecimalValue = 100000,
                    MaxDecimalValue = 999999,
                    EnableCardSlider = true
                }
                );

            if (result == null)
            {
                return;
            }

            // Takes whichever result came back: typed number, scanned barcode or card track 2; it
            // is saved before the request.
            Settings.Default.obdatec_code = (result as StringInputDialogResult)?.Result ?? (result as BarcodeInputDialogResult)?.Barcode ?? (result as CardInputDialogResult)?.Track2;
            Settings.Default.Save();

            context.viewManager.ChangeProgressBarMessage("Получение настроек");
            string msg;
            // Any non-empty msg counts as failure, whatever settings are returned.
            var obdatecSettings = socket.Connect(Settings.Default.obdatec_code, out msg);

            if (!string.IsNullOrEmpty(msg))
            {
                if (msg.Contains("{"))
                {
                    try
                    {
                        // Drops text before the first brace so only the JSON part is parsed; its
                        // "message" field replaces msg when present.
                        msg = msg.Substring(msg.IndexOf('{'));
                        msg = JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(msg).GetValue("message")?.ToString() ?? msg;
                    }
                    catch (JsonException)
                    {
                        // Not one JSON object: the text is shown as it is.
                    }
                }

                context.viewManager.ShowErrorPopup(msg);

                // An empty code makes the dialog report the not-configured status next time.
                Settings.Default.obdatec_code = "";
                Settings.Default.Save();
                return;
            }


            Settings.Default.precheque_url = obdatecSettings.obdatecQrPaymentUrl;
            Settings.Default.text = obdatecSettings.text;
            // The returned token replaces the entered code, so the dialog then reports configured.
            Settings.Default.obdatec_code = obdatecSettings.access_token;
            Settings.Default.paymentHoldTimeout = obdatecSettings.paymentHoldTimeout;
            // With precheque_url, this flag gates the QR code added in BillChequePrinting.
            Settings.Default.print_precheque = obdatecSettings.printObdatecQr;
            context.viewManager.ShowOkPopup("Obdatec настройка", "Настройки успешно получены\r\n\r\n" + obdatecSettings.text);
            Settings.Default.Save();
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Logging only; the handler cannot keep the process from terminating.
            PluginContext.Log.Info("CurrentDomain_UnhandledException");
            PluginContext.Log.Info(e.ExceptionObject.ToString());
        }

        private void Processing()
        {
            // Blocks until items arrive. The loop ends when Dispose marks the collection
            // complete.
            foreach (OrderAction orderAction in handleOrders.GetConsumingEnumerable())
            {
                try
                {
                    if (orderAction.IsDeleted)
                    {
                        PluginContext.Log.Info($"Обрабатываем удаление {orderAction.OrderId}");
                        // Takes the deleted order off every table entry that holds it; the other
                        // orders on those tables stay.
                        foreach (var x in tableOrders.Where(x => x.Value.Contains(orderAction.OrderId)))
                        {
                            x.Value.Remove(orderAction.OrderId);
                        }
                    }
                    else if (!tableOrders.Any(a => a.Key == orderAction.TableId && a.Value.Contains(orderAction.OrderId)))
                    {
                        var order = PluginContext.Operations.GetOrderById(orderAction.OrderId);
                        var tableId = order.Tables[0].Id;
                        PluginContext.Log.Info($"Добавляем: {order.Id} к столу {tableId}");
                        // Handles a moved order: an order moved from table A to table B loses its
                        // entry under A before it is added under B.
                        foreach (var old in tableOrders.Where(x => x.Value.Contains(order.Id)))
                        {
                            // Keys of Guid.Empty are left untouched.
                            if (old.Key != Guid.Empty && !order.Tables.ToList().Exists((a) => a.Id == old.Key))
                            {
                                PluginContext.Log.Info($"Удаляем: {order.Id} со стола {old.Key}");
                                tableOrders[old.Key].Remove(order.Id);
                            }
                        }
                        if (tableOrders.TryGetValue(order.Tables[0].Id, out List<Guid> value))
                        {
                            value.Add(order.Id);
                        }
                        else
                        {
                            tableOrders[order.Tables[0].Id] = new List<Guid>() { order.Id };
                        }
                    }
                    
                }
                catch (Exception e) 
                {
                    // A failing action is logged and the loop goes on to the next one.
                    PluginContext.Log.Error(e.ToString());
                }
            }
        }

        internal static List<IOrder> GetAllOrders(Guid table_id)
        {
            // An unknown table gives an empty list, not null.
            if (tableOrders.TryGetValue(table_id, out var orderIds))
            {
                PluginContext.Log.Info($"Получили по ключу идентификатора стола {table_id} ordersIds: {string.Join(",", orderIds)}");
                // Distinct because an id can be added to a table's list more than once; ids that
                // TryGetOrderById no longer resolves are dropped.
                var result = orderIds.Distinct().Select(orderId => PluginContext.Operations.TryGetOrderById(orderId)).Where(o => o != null).ToList();
                PluginContext.Log.Info($"Нашли  по ключу идентификатора стола {table_id} orders: {result.Count}");
                return result;
            }
            return new List<IOrder>();
        }
    }
}
