/*
 * Plugin entry point. The constructor makes sure a WPF Application runs, builds the settings,
 * orders, cheque and trouble services, registers two payment systems, and adds menu buttons and
 * external operations. Which buttons and operations are added depends on whether the host is the
 * main terminal. Every disposable it creates is pushed onto one stack, which Dispose empties in
 * reverse order. On the main terminal, a timer watches the websocket, reconnects it, and tells the
 * other terminals in the group whether it is open through their SetSocketState operation. Pay,
 * GetCurrentOrder and BeginPayment read the screen last recorded by ScreenChanged and the static
 * OrderPayInfo of ObdatecPaymentProcessor.
 */
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.ZenbeNo.Cheque;
using Resto.Front.Api.ZenbeNo.Extensions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Orders;
using Resto.Front.Api.ZenbeNo.Ping;
using Resto.Front.Api.ZenbeNo.RemoteCommands;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.SessionReport;
using Resto.Front.Api.ZenbeNo.Troubles;
using Resto.Front.Api.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace Resto.Front.Api.ZenbeNo
{
    /// <summary>
    /// The same moduleId is used for licensing and by CallExternalOperation to reach this plugin on
    /// other terminals.
    /// </summary>
    [UsedImplicitly, PluginLicenseModuleId(moduleId)]
    public class ZenbeNo : IFrontPlugin
    {
        /// <summary>
        /// Stack so that Dispose releases resources in the reverse of the order they were pushed.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        public const int moduleId = 21090318;
        
        public static readonly string PluginName = "ObdatecQr";
        public static string FileVersion = String.Empty;
        private static readonly PluginLogger _logger = new PluginLogger("ZenbeNo");
        /// <summary>
        /// Name under which the external operations are registered here and called on other
        /// terminals.
        /// </summary>
        public static string serviceName = "Resto.Front.Api.ZenbeNo";
        private readonly Websocket socket;
        private OrdersManager ordersManager;
        private SettingsManager settingsManager;
        private BillChequePrinter billChequePrinter;
        private SessionReportManager sessionReportManager;
        private TroubleManager troubleManager;
        private PingManager pingManager;
        private RemoteCommandManager remoteCommandManager;
        /// <summary>
        /// Main terminal: set by the timer from the websocket state. Other terminals: set by the
        /// SetSocketState call from the main terminal.
        /// </summary>
        public static bool SocketState = false;

        /// <summary>
        /// Returns at once if the host already has an Application. Otherwise it starts one on a new
        /// STA thread and blocks until Startup fires, so Application.Current is usable when this
        /// returns.
        /// </summary>
        private static void InitializeUiDispatcher()
        {
            if (Application.Current != null)
                return;
            uiDispatcherStarted = true;
            using (var uiThreadStartedSignal = new ManualResetEvent(false))
            {
                var uiThread = new Thread(() =>
                {
                    // OnExplicitShutdown keeps the application running with no windows open, until
                    // ShutdownUiDispatcher ends it.
                    var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };

                    StartupEventHandler startupHandler = null;
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        // The handler removes itself after signalling, so the event, which is
                        // disposed once WaitOne returns, is set only once.
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;
                    app.Run();
                });

                // WPF needs a single-threaded apartment thread for its dispatcher and windows.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Set when InitializeUiDispatcher started the application; an application the host
        /// already had is not shut down.
        /// </summary>
        private static bool uiDispatcherStarted;

        /// <summary>
        /// BeginInvokeShutdown queues the shutdown on the UI thread and returns without waiting for
        /// it.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (uiDispatcherStarted)
                Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }

        /// <summary>
        /// Releases everything in reverse creation order: stop the UI dispatcher if owned, detach
        /// the exception logger, then pop and dispose each subscription, including the timer, the
        /// socket, the payment system registrations and the services.
        /// </summary>
        public void Dispose()
        {
            // This shuts down Application.Current only when InitializeUiDispatcher created it.
            ShutdownUiDispatcher();
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            while (subscriptions.Count > 0) subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// Looked up on every access by the payment system key registered by ObdatecPaymentProcessor.
        /// It is null when no payment type with that key is configured.
        /// </summary>
        public static IPaymentType PaymentType
            => PluginContext.Operations
                .GetPaymentTypes()
                .FirstOrDefault(x => PluginContext.Operations.GetPaymentSystemKey(x) == "ObdatecQrPayment");
        /// <summary>
        /// Same lookup as PaymentType but for the discount key; null when no such payment type
        /// exists.
        /// </summary>
        public static IPaymentType DiscountType
            => PluginContext.Operations
                .GetPaymentTypes()
                .FirstOrDefault(x => PluginContext.Operations.GetPaymentSystemKey(x) == "ObdatecQrDiscount");

        public ZenbeNo()
        {
            // Runs first so that windows such as WaitWindow have an application dispatcher to use.
            InitializeUiDispatcher();
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            // Must exist before InitServices, which pushes onto it.
            subscriptions = new Stack<IDisposable>();
            FileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            SettingsManager.CheckSettingsFile();
            InitServices();
            // Built after InitServices because it takes the managers that InitServices assigns;
            // before that those fields are null.
            socket = new Websocket(settingsManager, ordersManager, troubleManager);
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChanged));
            //Регистрация процессинга
            var paymentProcessor = new ObdatecPaymentProcessor();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
            var obdatecDiscountPaymentProcessor = new ObdatecDiscountPaymentProcessor();
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(obdatecDiscountPaymentProcessor));
            // Only the main terminal owns the socket, the timer and the session report; other
            // terminals receive socket state and settings from it.
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                // When the setting is off, nothing connects until ReloadSettingsByUser turns it on
                // and the timer picks it up.
                if (Properties.Settings.Default.connect_to_socket)
                    ConnectToWebsocket();
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - настройка", ReloadSettingsByUser));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - показать информацию", ctx => ctx.Item1.ShowOkPopup("OBDATEC", Properties.Settings.Default.text)));
                // First check after 60 seconds, then every 15 seconds on a thread pool thread;
                // disposing it with the stack stops the checks.
                subscriptions.Push(new Timer(CheckAndReconnectSocket, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(15)));
                // PaymentType is evaluated once here, so the report manager gets null if the
                // payment type is not configured at startup.
                sessionReportManager = new SessionReportManager(settingsManager, PaymentType);
                subscriptions.Push(sessionReportManager);
            }
            else
            {
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - получить настройки в ГК", x => settingsManager.GetAndApplySettingsFromMainTerminal()));
                // Lets the main terminal push its socket state into SocketState on this terminal.
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation(serviceName, "SetSocketState", new Func<(bool, string, int, Guid), string>(SetSocketState)));
            }
            // Pay, GetCurrentOrder and BeginPayment are registered on every terminal, main or not.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation(serviceName, "Pay", new Func<(string, string, int, Guid), string>(Payment)));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation(serviceName, "GetCurrentOrder", new Func<(string, string, int, Guid), string>(GetCurrentOrder)));

            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation(serviceName, "BeginPayment", new Func<(string, string, int, Guid), string>(BeginPayment)));

        }

        /// <summary>
        /// The returned file paths are discarded.
        /// </summary>
        private void MenuButtonClick((IViewManager, IReceiptPrinter) tuple)
        {
            GenerateMenuFiles();
        }
        /// <summary>
        /// Writes the menu tree and the stop list as indented JSON into the plugin data folder,
        /// named by the restaurant CrmId. For example, CrmId 42 gives 42_menu.json and
        /// 42_stoplist.json. It returns both paths.
        /// </summary>
        private (string, string) GenerateMenuFiles()
        {
            HierarchicalMenu fullMenu = PluginContext.Operations.GetHierarchicalMenu();
            Dictionary<ProductAndSize, decimal> products = PluginContext.Operations.GetStopListProductsRemainingAmounts();

            // The root node has a null group and holds the top-level groups and products of the
            // hierarchical menu.
            var root_category = GetMenu(null, fullMenu.ProductGroups, fullMenu.Products);

            var current_restaurant = PluginContext.Operations.GetHostRestaurant();

            string menu_file_path = Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(),
                $"{current_restaurant.CrmId}_menu.json");
            string stoplist_file_path = Path.Combine(
                PluginContext.Integration.GetDataStorageDirectoryPath(),
                $"{current_restaurant.CrmId}_stoplist.json");
            PluginContext.Log.Info(menu_file_path);
            // ReferenceLoopHandling.Ignore skips properties that would point back to an object
            // already being serialized, instead of throwing.
            System.IO.File.WriteAllText(menu_file_path, Newtonsoft.Json.JsonConvert.SerializeObject(root_category, new Newtonsoft.Json.JsonSerializerSettings()
            {
                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented
            }));
            // One entry per product and size pair in the stop list, with its remaining amount.
            System.IO.File.WriteAllText(stoplist_file_path, Newtonsoft.Json.JsonConvert.SerializeObject(products.Select(x => new
            {
                product = MenuProductDto.From(x.Key.Product),
                productSize = x.Key.ProductSize,
                remainAmount = x.Value
            }), new Newtonsoft.Json.JsonSerializerSettings()
            {
                ReferenceLoopHandling = Newtonsoft.Json.ReferenceLoopHandling.Ignore,
                Formatting = Newtonsoft.Json.Formatting.Indented
            }));
            return (menu_file_path, stoplist_file_path);
        }

        /// <summary>
        /// Builds one node recursively. It keeps only active products that are included in at least
        /// one menu section. Sizes are null for products without a scale; otherwise each size is
        /// priced at the current time. One child node is added per group, built from that group's
        /// own child groups and products. Recursion ends only where a group has no child groups.
        /// </summary>
        private object GetMenu(IProductGroup group, IReadOnlyList<IProductGroup> productGroups, IReadOnlyList<IProduct> products)
        {
            // child_groups is a List<object> so that child nodes can be added after the anonymous
            // object is created.
            var root_category = new
            {
                group,
                products = products
                .Where(x => x.IsActive && x.GetIncludedInMenuSections().Count > 0)
                .Select(x => new
                {
                    product = MenuProductDto.From(x),
                    group_modifiers = x.GetGroupModifiers(),
                    simple_modifiers = x.GetSimpleModifiers(),
                    sizes = x.Scale is null ? null : PluginContext.Operations.GetProductScaleSizes(x.Scale).Select(size => new
                    {
                        size,
                        price = PluginContext.Operations.GetPrice(x, size, null, DateTime.Now)
                    })
                }),
                child_groups = new List<object>()
            };
            foreach (var child_group in productGroups)
            {
                root_category.child_groups.Add(GetMenu(child_group, child_group.GetChildGroups(), child_group.GetChildProducts()));
            }
            return root_category;
        }

        /// <summary>
        /// Only the first tuple element is used; the state is logged only when it changes, and the
        /// operation always returns null.
        /// </summary>
        private string SetSocketState((bool socketState, string, int, Guid) ctx)
        {
            if (SocketState != ctx.socketState)
            {
                _logger.SignedInfo("Socket state changed " + ctx.socketState, "SetSocketState");
                SocketState = ctx.socketState;
            }
            return null;
        }

        /// <summary>
        /// Marks the payment as started only while the processor is waiting for one; otherwise the
        /// caller gets ORDER_NOT_FOUND.
        /// </summary>
        private string BeginPayment((string, string, int, Guid) ctx)
        {
            if (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment)
            {
                ObdatecPaymentProcessor.OrderPayInfo.payment_started = true;
                return null;
            }
            return "ORDER_NOT_FOUND";
        }
        private string GetCurrentOrder((string message, string, int, Guid) ctx)
        {
            var requestPayment = Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentRequest>(ctx.message);
            // Works only while the front is on an order pay screen; on any other screen, or before
            // any screen change, the call throws.
            if (!(CurrentScreen is IOrderPayScreen screen))
                throw new Exception("The order does not exist.");

            return Newtonsoft.Json.JsonConvert.SerializeObject(OrderConverter.ConvertToOrder(screen.Order));
        }

        /// <summary>
        /// Hands the paid sum to the processor and then blocks the calling thread until the
        /// processor stops waiting, for two minutes at most: the processor's own limit.
        /// </summary>
        private string Payment((string message, string, int, Guid) ctx)
        {
            var request = Newtonsoft.Json.JsonConvert.DeserializeObject<PaymentRequest>(ctx.message);
            if (!(CurrentScreen is IOrderPayScreen screen))
                throw new Exception("The order does not exist.");
            // Shared with ObdatecPaymentProcessor, which reads the paid sum while it waits.
            ObdatecPaymentProcessor.OrderPayInfo.paid = request.sum;
            var waitUntil = DateTime.Now.AddMinutes(2);
            // Polls every 100 ms. A processor that never clears wait_for_payment still releases
            // this thread once two minutes have passed.
            while (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment && DateTime.Now < waitUntil)
            {
                Thread.Sleep(100);
            }
            Thread.Sleep(1000);
            // The order is fetched again by id, so status and sums are read as they are now, not
            // as captured with the screen.
            var orderId = screen.Order.Id;
            var paidOrder = PluginContext.Operations.GetOrderById(orderId);

            return Newtonsoft.Json.JsonConvert.SerializeObject(new PaymentResponse()
            {
                paidOrderId = paidOrder.Id,
                orderStatus = paidOrder.Status.ToString(),
                sumToPay = Math.Truncate(paidOrder.ResultSum - paidOrder.ProcessedPaymentsSum),
                crmId = Websocket.CrmId
            });
        }

        /// <summary>
        /// Static and null until the first ScreenChanged notification.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        private void ScreenChanged(IScreen screen)
        {
            CurrentScreen = screen;
        }

        private void ConnectToWebsocket()
        {
            // Fire and forget: exceptions from the connect task are logged, not thrown here.
            socket.InitSocketAsync().LogExceptions();
            // Pushed so the socket is disposed with the plugin. ReloadSettingsByUser pushes it
            // instead when the setting was off at startup.
            subscriptions.Push(socket);
        }
        /// <summary>
        /// Timer callback. Every exception is caught and logged so none escapes onto the timer
        /// thread.
        /// </summary>
        private void CheckAndReconnectSocket(object state)
        {
            try
            {
                if (Properties.Settings.Default.connect_to_socket)
                {
                    var wsState = socket.State;
                    _logger.SignedInfo("Socket state is " + wsState, "CheckAndReconnectSocket");
                    var server = settingsManager.GetAndUpdateWebSocketServerAddress();
                    var needChangeConnection = false;
                    // An empty address from settings never triggers a switch; only a different,
                    // non-empty address does.
                    if (!string.IsNullOrEmpty(server) && server != socket.Server)
                    {
                        _logger.SignedInfo("Переключаем на новый сервер", "CheckAndReconnectSocket");
                        needChangeConnection = true;
                    }

                    // Any state other than Open, such as Connecting or Closed, counts as needing
                    // reconnection.
                    var needReconnection = socket.State != System.Net.WebSockets.WebSocketState.Open;
                    if (needReconnection)
                    {
                        SocketState = false;
                        // The state is sent to the other terminals on every tick, not only when it
                        // changes.
                        SetSocketStateToTerminals(false);
                    }
                    else
                    {
                        SocketState = true;
                        SetSocketStateToTerminals(true);
                    }
                    if (needChangeConnection || needReconnection)
                    {
                        // One re-initialisation covers both a server change and a lost connection.
                        socket.InitSocketAsync().LogExceptions();
                    }
                    if (needReconnection)
                    {
                        // Only after a reconnection; a server switch alone on an open socket does
                        // not call it.
                        socket.SendCallbackIfRequired();
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex, "CheckAndReconnectSocket");
            }
        }
        /// <summary>
        /// Calls SetSocketState on each terminal in the host's group except the host itself. A
        /// failure on one terminal is logged as a warning and the loop continues with the rest.
        /// </summary>
        private void SetSocketStateToTerminals(bool state)
        {
            var groups = PluginContext.Operations.GetTerminalsGroups().Select(g => g.MainTerminal?.Id).Where(g => g.HasValue)
                .ToList();
            var selfTermians = PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup());
            foreach (var t in selfTermians)
            {
                var terminalId = t.Id;
                if (terminalId != PluginContext.Operations.GetHostTerminal()?.Id)
                {
                    try
                    {
                        PluginContext.Operations.CallExternalOperation<bool, string>(moduleId, serviceName, "SetSocketState", state, t);
                    }
                    catch (Exception ex)
                    {
                        _logger.SignedWarn($"{ex.Message}", null, "SetSocketStateToTerminals");
                    }
                }
            }
        }
        /// <summary>
        /// Asks for a settings code, typed as a six-digit number from 100000 to 999999, scanned as
        /// a barcode or read from a card. It fetches settings with that code, shows any error, and
        /// enables the socket on first success. It then applies the settings and syncs them to the
        /// other terminals.
        /// </summary>
        private void ReloadSettingsByUser((IViewManager ui, IReceiptPrinter) ctx)
        {
            var input = ctx.ui.ShowExtendedInputDialog("Obdatec настройка",
                $@"Введите код получения настроек или отсканируйте выданный QR код
Текущий статус: {(string.IsNullOrWhiteSpace(Properties.Settings.Default.text) ? "Не настроен" : "Настроено")}",
                new ExtendedInputDialogSettings()
                {
                    NumericInputMode = NumericInputMode.Int,
                    TabTitleNumericString = "Код",
                    MinDecimalValue = 100000,
                    MaxDecimalValue = 999999,
                    EnableCardSlider = true
                }
                );
            // Null means the dialog was cancelled.
            if (input is null)
                return;
            // The code is taken from whichever result type came back: typed text, barcode or card
            // track 2; any other type leaves it null.
            var code = (input as StringInputDialogResult)?.Result ??
                          (input as BarcodeInputDialogResult)?.Barcode ??
                          (input as CardInputDialogResult)?.Track2;
            ctx.ui.ChangeProgressBarMessage("Получение настроек");
            var response = settingsManager.Connect(code, out string error);
            // A response without data becomes an error, using its message, then its status, then
            // the generic text.
            if (response?.data is null)
            {
                error = response?.message ?? response?.status ?? "Ошибка";
            }
            if (!string.IsNullOrEmpty(error))
            {
                // The JSON part is cut from the first brace on. For example, 400 {"message":"bad
                // code"} shows as bad code; without a message field the cut text is kept.
                if (error.Contains("{"))
                {
                    try
                    {
                        error = error.Substring(error.IndexOf('{'));
                        error = Newtonsoft.Json.JsonConvert.DeserializeObject<Newtonsoft.Json.Linq.JObject>(error).GetValue("message")?.ToString() ?? error;
                    }
                    catch (Newtonsoft.Json.JsonException)
                    {
                        // Not one JSON object: the text is shown as it is.
                    }
                }
                ctx.ui.ShowErrorPopup(error);
                return;
            }
            // The setting is saved so it persists; the timer then connects on its next tick.
            if (!Properties.Settings.Default.connect_to_socket)
            {
                Properties.Settings.Default.connect_to_socket = true;
                Properties.Settings.Default.Save();
                // The timer opens the socket from now on, so it is closed with the plugin.
                subscriptions.Push(socket);
            }

            ctx.ui.ChangeProgressBarMessage("Обновляем и синхронизируем настройки с остальными терминалами");
            settingsManager.ApplyAndSyncMainTerminalSettings(response, ctx.ui);
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            _logger.SignedError(e.ExceptionObject.ToString());
        }
        /// <summary>
        /// Creates the services in dependency order, since TroubleManager takes the settings
        /// manager, so that manager comes first. Each service is pushed right after Init, so
        /// Dispose releases them in reverse.
        /// </summary>
        private void InitServices()
        {
            // Includes text and connect_to_socket, which this class reads from
            // Properties.Settings.Default.
            var settingModel = new[] { "paymentHoldTimeout", "text", "precheque_url", "print_precheque", "connect_to_socket" };
            settingsManager = new SettingsManager(moduleId, serviceName, settingModel);
            settingsManager.Init();
            subscriptions.Push(settingsManager);

            ordersManager = new OrdersManager();
            ordersManager.Init();
            subscriptions.Push(ordersManager);

            billChequePrinter = new BillChequePrinter();
            billChequePrinter.Init();
            subscriptions.Push(billChequePrinter);

            troubleManager = new TroubleManager(settingsManager);
            subscriptions.Push(troubleManager);
        }
    }
}
