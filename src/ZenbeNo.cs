/*
 * Serves as the plugin's entry point in the host front application. The constructor makes sure a
 * UI dispatcher exists, builds the service objects, and registers two payment systems, menu
 * buttons and external operations. It pushes most disposables it creates onto one stack, which
 * Dispose empties in reverse order. On the main terminal a timer keeps a websocket alive and
 * pushes the connected flag to the other terminals of the group, which receive it through
 * SetSocketState. Callers from outside drive payment through BeginPayment and Pay, which
 * coordinate with the payment processor through its static OrderPayInfo flags. GetCurrentOrder
 * reads the order from the screen last recorded by ScreenChanged.
 */
using System;
using System.Collections.Generic;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using System.Linq;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Reactive;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.ZenbeNo.Cheque;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Json;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Extensions;
using Resto.Front.Api.ZenbeNo.MenuTransfer;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.SessionReport;
using Resto.Front.Api.ZenbeNo.Troubles;
using Resto.Front.Api.ZenbeNo.Ping;
using Resto.Front.Api.ZenbeNo.RemoteCommands;
using Resto.Front.Api.ZenbeNo.Stoplist;
using Resto.Front.Api.ZenbeNo.WebSocket;
using Resto.Front.Api.UI;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.ZenbeNo.Orders;

namespace Resto.Front.Api.ZenbeNo
{
    /// <summary>
    /// Carries the same number as MODULE_ID, which is the id this class passes to SettingsManager
    /// and uses when it calls the SetSocketState operation on other terminals.
    /// </summary>
    [PluginLicenseModuleId(21090318)]
    public class ZenbeNo : IFrontPlugin
    {
        /// <summary>
        /// Static, so instance code and static members such as the payment type lookups write to
        /// the same log.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("ZenbeNo");
        /// <summary>
        /// Stays empty until the constructor reads the file version of the executing assembly.
        /// </summary>
        public static string FileVersion = string.Empty;
        /// <summary>
        /// A stack, so Dispose releases objects in the reverse of the order they were pushed:
        /// services that were built from earlier ones go away before the ones they depend on.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions;
        public const string PLUGIN_NAME = "Resto.Front.Api.ZenbeNo";
        /// <summary>
        /// Used as the service name both when this terminal registers its external operations and
        /// when the main terminal calls SetSocketState on the other terminals, so both sides must
        /// hold the same value.
        /// </summary>
        public static string ServiceName = "Resto.Front.Api.ZenbeNo";
        /// <summary>
        /// Starts false. On the main terminal the timer callback sets it from the socket state; on
        /// other terminals it changes only through SetSocketState.
        /// </summary>
        public static bool SocketState = false;
        public const int MODULE_ID = 21090318;
        /// <summary>
        /// Built on every terminal, but a connection is started only on the main terminal, and only
        /// when connect_to_socket is set.
        /// </summary>
        private readonly Websocket socket;
        private OrdersTablesManager ordersTablesManager;
        private SettingsManager settingsManager;
        private BillChequePrinter billChequePrinter;
        /// <summary>
        /// This field and pingManager and remoteCommandManager are assigned only in the
        /// main-terminal branch of the constructor and stay null on other terminals.
        /// </summary>
        private SessionReportManager sessionReportManager;
        private StoplistPushProcessor stoplistProvider;
        private MenuTransferProcessor menuTransferProvider;
        private TroubleManager troubleManager;
        private PingManager pingManager;
        private RemoteCommandManager remoteCommandManager;
        private CommandHandlerFactory commandHandlerFactory;
        private OrdersSessionsManager ordersSessionsManager;
        private PendingPrepayManager pendingPrepayManager;
        private OrderChangeNotificationManager orderChangeNotificationManager;

        /// <summary>
        /// Creates the UI <see cref="Dispatcher"/> for this process if it doesn't exist yet.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "The app must stay alive after the startup thread exits.")]
        private static void InitializeUiDispatcher()
        {
            // When the host already runs a WPF Application, its dispatcher is used as is, and
            // uiDispatcherStarted stays false so shutdown leaves it alone.
            if (Application.Current != null)
                return;

            // Set before the thread starts, so a Dispose that follows at once still shuts down the
            // application this method creates.
            uiDispatcherStarted = true;
            using (ManualResetEvent uiThreadStartedSignal = new ManualResetEvent(false))
            {
                // The new thread owns the Application and runs its message loop.
                // OnExplicitShutdown keeps that loop alive with no window open, until
                // ShutdownUiDispatcher asks it to stop.
                Thread uiThread = new Thread(() =>
                {
                    Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                    StartupEventHandler startupHandler = null;

                    // Signals the waiting constructor once Startup fires, meaning
                    // Application.Current is set and Run has begun. It then removes itself so it
                    // cannot fire again.
                    startupHandler = (s, e) =>
                    {
                        uiThreadStartedSignal.Set();
                        app.Startup -= startupHandler;
                    };
                    app.Startup += startupHandler;

                    app.Run();
                });
                // WPF requires a single-threaded apartment thread for its Application and
                // dispatcher.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();

                // Blocks the constructor until the startup handler has signalled. The event is
                // disposed by the using block only after this wait returns.
                uiThreadStartedSignal.WaitOne();
            }
        }

        /// <summary>
        /// Set when InitializeUiDispatcher started the application, so that only an application
        /// of the plugin's own is shut down, never one the host had already.
        /// </summary>
        private static bool uiDispatcherStarted;

        /// <summary>
        /// Queues the shutdown on the dispatcher at Normal priority and returns without waiting for
        /// the UI thread to end.
        /// </summary>
        private static void ShutdownUiDispatcher()
        {
            if (uiDispatcherStarted)
                Application.Current.Dispatcher.BeginInvokeShutdown(DispatcherPriority.Normal);
        }

        /// <summary>
        /// Stops the UI dispatcher first and detaches the unhandled-exception logger, then pops
        /// every pushed object. For example, stoplistProvider is disposed before
        /// menuTransferProvider, which it was built from, and settingsManager is disposed close to
        /// last.
        /// </summary>
        public void Dispose()
        {
            ShutdownUiDispatcher();
            AppDomain.CurrentDomain.UnhandledException -= CurrentDomain_UnhandledException;
            while (subscriptions.Count > 0)
                subscriptions.Pop().Dispose();
        }

        /// <summary>
        /// Looked up on every access, so it returns null when no payment type reports the key
        /// "ObdatecQrPayment". Code that reads .Id then throws.
        /// </summary>
        public static IPaymentType PaymentType =>
            PluginContext.Operations.GetPaymentTypes().FirstOrDefault(x => PluginContext.Operations.GetPaymentSystemKey(x) == "ObdatecQrPayment");
        
        /// <summary>
        /// Uses the same per-access lookup as PaymentType, with the discount key. It returns null
        /// when no payment type reports that key.
        /// </summary>
        public static IPaymentType DiscountType =>
            PluginContext.Operations.GetPaymentTypes().FirstOrDefault(x => PluginContext.Operations.GetPaymentSystemKey(x) == "ObdatecQrDiscount");

        /// <summary>
        /// The steps run in this order for a reason. The dispatcher must exist first. The settings
        /// file is checked before LogSettings reads it. InitServices must run before the Websocket
        /// is built, because the socket takes settingsManager, troubleManager,
        /// commandHandlerFactory and both processors, and these are null until then.
        /// </summary>
        public ZenbeNo()
        {
            InitializeUiDispatcher();
        
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            subscriptions = new Stack<IDisposable>();
            FileVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
            
            SettingsManager.CheckSettingsFile();
            LogSettings();
            InitServices();

            // Receives the services that InitServices just created. No connection is opened here.
            socket = new Websocket(settingsManager, troubleManager, commandHandlerFactory, menuTransferProvider, stoplistProvider);
            // Screen changes feed CurrentScreen, which Payment and GetCurrentOrder read, and the
            // waiter assignment in ScreenChanged.
            subscriptions.Push(PluginContext.Notifications.ScreenChanged.Subscribe(ScreenChanged));
            subscriptions.Push(PluginContext.Notifications.NavigatingToPaymentScreen.Subscribe(NavigatingToPaymentScreen));

            // Each registration's disposable goes on the stack, so both payment systems are
            // unregistered when the plugin is disposed.
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new ObdatecPaymentProcessor()));
            subscriptions.Push(PluginContext.Operations.RegisterPaymentSystem(new ObdatecDiscountPaymentProcessor()));

            _logger.Info("Registered payment types: " + JsonExtensions.ToJson(PluginContext.Operations.GetPaymentTypes()));

            // Only the main terminal keeps the websocket, the reconnect timer and the session
            // report, ping and remote command managers. Other terminals get their socket flag from
            // it instead.
            if (PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                // When this setting is false, the timer below still runs but does nothing until
                // ReloadSettingsByUser turns the setting on.
                if (Properties.Settings.Default.connect_to_socket)
                    ConnectToWebsocket();

                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - настройка", ReloadSettingsByUser));
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - показать информацию", ((IViewManager viewManager, IReceiptPrinter printer) ctx) => ctx.viewManager.ShowOkPopup("OBDATEC", Properties.Settings.Default.text)));
                // First tick after 60 seconds, then every 15 seconds, on a thread-pool thread.
                // Disposing it through the stack stops the ticks.
                subscriptions.Push(new Timer(CheckAndReconnectSocket, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(15)));

                // Session report logic
                sessionReportManager = new SessionReportManager(settingsManager, PaymentType);
                subscriptions.Push(sessionReportManager);
                // PingManager gets a callback rather than a value, so each read sees the socket's
                // current state and close description.
                pingManager = new PingManager(settingsManager, () => (socket.State, socket.CloseStatusDescription));
                subscriptions.Push(pingManager);
                remoteCommandManager = new RemoteCommandManager(settingsManager);
                subscriptions.Push(remoteCommandManager);
            }
            else
            {
                // Non-main terminals get a button to pull settings from the main terminal. They
                // also register SetSocketState so the main terminal's timer can push its
                // connection flag to them.
                subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - получить настройки в ГК", x => settingsManager.GetAndApplySettingsFromMainTerminal()));
                subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<bool, string>(ServiceName, "SetSocketState", SetSocketState));
            }
            // Pay, GetCurrentOrder and BeginPayment are registered on every terminal, main or not.
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, "Pay", Payment));
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, "GetCurrentOrder", GetCurrentOrder));
            subscriptions.Push(PluginContext.Operations.RegisterExternalOperation<string, string>(ServiceName, "BeginPayment", BeginPayment));

            try
            {
                // Checked once, at plugin start. A null user counts as no open session, and then
                // the button is not added. Any exception from the lookup is logged below and does
                // not stop the constructor.
                if (PluginContext.Operations.GetUser(CredentialsHelper.GetCredentials())?.IsSessionOpen ?? false)
                {
                    subscriptions.Push(PluginContext.Operations.AddButtonToPluginsMenu("Obdatec - закрыть смену дефолт. пользователю", x =>
                    {
                        try
                        {
                            // A failure while closing the session is only logged; the user sees no
                            // popup from this handler.
                            PluginContext.Operations.ClosePersonalSession(CredentialsHelper.GetCredentials());
                        }
                        catch (Exception e)
                        {
                            _logger.Error("Error on close personal session", e);
                        }
                    }));
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on add button to close default user session", e);
            }
        }
        
        /// <summary>
        /// Converts amounts stored in the order's external data into payment items on the order.
        /// Each of two keys maps to one payment type, and an existing item of that type gets its
        /// sum changed instead of a second item being added. For example, a Prepay value of "150"
        /// adds an external payment of 150 to an order with none; an order whose item holds 100
        /// gets that item changed to 150. Every exception is logged and not rethrown.
        /// </summary>
        private void NavigatingToPaymentScreen((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext context) ctx)
        {
            try
            {
                var prepaySum = ctx.operationService.TryGetOrderExternalDataByKey(ctx.order, "Resto.Front.Api.ZenbeNo.Prepay");
                if (prepaySum != null)
                {
                    _logger.Info("Prepayment sum for obdatec " + prepaySum);
                    // A value that does not parse throws here. That jumps to the catch and also
                    // skips the discount step below.
                    var sum = decimal.Parse(prepaySum);
                    // Only the first payment of this type is considered. Reading .Id throws when
                    // PaymentType is null, which ends up in the catch.
                    var payment = ctx.order.Payments.FirstOrDefault(x => x.Type.Id == PaymentType.Id);
                    if (payment == null)
                    {
                        _logger.InfoOrder($"Add prepay to order on sum: {sum}", ctx.order);
                        ctx.operationService.AddExternalPaymentItem(sum, false, null, null, PaymentType, ctx.order,
                            CredentialsHelper.GetCredentials());                    
                    }
                    else
                    {
                        _logger.InfoOrder($"Change sum of payment to: {sum}", ctx.order);
                        // Passes the stored sum for all three amount arguments.
                        ctx.operationService.ChangePaymentItemSum(sum, sum, sum, payment, ctx.order, CredentialsHelper.GetCredentials());                    
                    }
                }
                var prepayDiscountSum = ctx.operationService.TryGetOrderExternalDataByKey(ctx.order, "Resto.Front.Api.ZenbeNo.PrepayDiscount");
               
                if (prepayDiscountSum != null)
                {
                    // Reads the order again, because ctx.order is a snapshot taken before the
                    // Obdatec prepayment above may have been added.
                    var order = ctx.operationService.GetOrderById(ctx.order.Id);
                    _logger.Info("Discount Prepayment sum for obdatec " + prepayDiscountSum);
                    var sum = decimal.Parse(prepayDiscountSum);
                    // Searched on the freshly read order, so the payment added just above is part
                    // of its payment list.
                    var payment = order.Payments.FirstOrDefault(x => x.Type.Id == DiscountType.Id);
                    if (payment == null)
                    {
                        _logger.InfoOrder($"Add prepay to order on sum: {sum}", order);
                        ctx.operationService.AddExternalPaymentItem(sum, false, null, null, DiscountType, order,
                            CredentialsHelper.GetCredentials());                    
                    }
                    else
                    {
                        _logger.InfoOrder($"Change sum of discount payment to: {sum}", order);
                        ctx.operationService.ChangePaymentItemSum(sum, sum, sum, payment, order, CredentialsHelper.GetCredentials());                    
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on navigating to payment screen", e);
            }
        }

        /// <summary>
        /// Succeeds (returns null) only while the payment processor is waiting. It then marks the
        /// payment as started. At any other time it returns "ORDER_NOT_FOUND". The request argument
        /// is not read.
        /// </summary>
        private string BeginPayment((string requestJsonModel, string sessionId, int terminalNumber, Guid orderId) ctx)
        {
            if (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment)
            {
                ObdatecPaymentProcessor.OrderPayInfo.payment_started = true;
                return null;                
            }
            return "ORDER_NOT_FOUND";
        }

        /// <summary>
        /// Works only when the last screen reported is an order payment screen. Otherwise the
        /// exception propagates to the external caller. The screen's order is converted with
        /// pendingPrepayManager and serialized as JSON.
        /// </summary>
        private string GetCurrentOrder((string requestJsonModel, string sessionId, int terminalNumber, Guid orderId) ctx)
        {
            var request = JsonConvert.DeserializeObject<PaymentRequest>(ctx.requestJsonModel);
            if (!(CurrentScreen is IOrderPayScreen screen))
                throw new Exception($"The order does not exist.");
            
            return JsonConvert.SerializeObject(OrderConverter.ConvertToOrder(screen.Order, null, pendingPrepayManager));
        }

        /// <summary>
        /// Stores the requested sum where the payment processor can read it, waits for that
        /// processor, then reports the order's fresh state. For example, a ResultSum of 1250.75
        /// with 1000 already processed gives 250.75, which Math.Truncate turns into a sumToPay of
        /// 250.
        /// </summary>
        private string Payment((string requestJsonModel, string sessionId, int terminalNumber, Guid orderId) ctx)
        {
            var request = JsonConvert.DeserializeObject<PaymentRequest>(ctx.requestJsonModel);
            if (!(CurrentScreen is IOrderPayScreen screen))
                throw new Exception($"The order does not exist.");
            ObdatecPaymentProcessor.OrderPayInfo.paid = request.sum;
            // Blocks the calling thread, checking every 100 ms, until wait_for_payment is cleared,
            // for two minutes at most: the processor's own limit. If the flag is already false, the
            // loop is skipped.
            var waitUntil = DateTime.Now.AddMinutes(2);
            while (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment && DateTime.Now < waitUntil)
            {
                Thread.Sleep(100);
            }
            // Runs even when the wait loop was skipped, so every call takes at least one second.
            Thread.Sleep(1000);

            // Read again by id because screen.Order is the snapshot from the screen change and
            // would not show the payment just made.
            var orderResponse = PluginContext.Operations.GetOrderById(screen.Order.Id);
            return JsonConvert.SerializeObject(new PaymentResponse()
            {
                paidOrderId = orderResponse.Id,
                orderStatus = orderResponse.Status.ToString(),
                sumToPay = Math.Truncate(orderResponse.ResultSum - orderResponse.ProcessedPaymentsSum),
                crmId = Websocket.CrmId,                    
            });
        }

        /// <summary>
        /// Static and written on every screen change, including screens without an order. Payment
        /// and GetCurrentOrder read it from the thread that runs the external operation.
        /// </summary>
        public static IScreen CurrentScreen { get; set; }

        /// <summary>
        /// Records each screen. On order screens it reassigns the order when the order's waiter is
        /// the user behind the default credentials. It reassigns to the logged-in user, or to a
        /// user picked in a popup. Exceptions are logged with the order shown at the time.
        /// </summary>
        private void ScreenChanged(IScreen screen)
        {
            IOrder currentOrder = null;
            try
            {
                CurrentScreen = screen;
                if (!(screen is IScreenWithOrder orderScreen)) return;
                currentOrder = orderScreen.Order;
                var user = PluginContext.Operations.GetUser(CredentialsHelper.GetCredentials());
                // An order with no waiter compares null to the user's id, so it is left alone, as
                // is any order that already belongs to someone else.
                if (user == null || orderScreen.Order.Waiter?.Id != user.Id)
                    return;
                var currentUser = PluginContext.Operations.GetCurrentUser();
                // A null current user makes the next method throw ArgumentNullException. The catch
                // below logs it.
                TryAssignOrderToWaiterOnOrderScreen(currentUser, orderScreen);
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder("Error on assign waiter to order", currentOrder, ex);
            }
        }
        
        /// <summary>
        /// Permission is checked once, before the edit. With permission, the given user gets the
        /// order. Without it, the setting decides whether the user may pick another waiter from
        /// those allowed to take orders.
        /// </summary>
        private void TryAssignOrderToWaiterOnOrderScreen(IUser user, IScreenWithOrder orderScreen)
        {
            if(user == null)
                throw new ArgumentNullException(nameof(user));
            
            if(orderScreen == null)
                throw new ArgumentNullException(nameof(orderScreen));
            
            var userHasPermissions = UserPermissionsHelper.UserHasPermissionToAssignOrder(user, PluginContext.Operations);
            // The edit callback provides the operation service and view manager used for the
            // change and for any popup.
            PluginContext.Operations.TryEditCurrentOrder(((IOrder order, IOperationService operationService, IViewManager viewManager) ctx) =>
            {
                if (userHasPermissions)
                {
                    this.TryAssignOrderToUser(ctx.operationService, orderScreen.Order, user, ctx.viewManager);
                }
                else
                {
                    // With this setting off, a user without the permissions only sees an error
                    // popup listing the permissions needed, and the waiter stays unchanged.
                    if (!Properties.Settings.Default.can_assign_created_order_to_another_waiter)
                    {
                        _logger.WarnOrder($"User '{user.Name}' can't assign order to self", orderScreen.Order);
                        ctx.viewManager.ShowErrorPopup(
                            $"Невозможно назначить заказ. Проверьте наличие прав: {string.Join(", ", Consts.IikoPermissions.PermissionsToAssignOrder)}");
                        return;
                    }

                    var users = UserPermissionsHelper.GetUsersToAssignOrder(ctx.operationService).ToArray();
                    if (users.Length == 0)
                    {
                        _logger.InfoOrder($"No users to assign order", orderScreen.Order);
                        ctx.viewManager.ShowErrorPopup(
                            $"Невозможно назначить заказ. Нет доступных пользователей с правами: {string.Join(", ", Consts.IikoPermissions.PermissionsToAssignOrder)}");
                        return;
                    }

                    // Both lists keep the same order, so the index the chooser returns picks the
                    // matching entry in users.
                    var userNames = users.Select(u => u.Name.ToShortString(8)).ToList();
                    _logger.InfoOrder($"Show window to assign order to waiters: {string.Join(",", userNames)}", orderScreen.Order);
                    var selectedIndex = ctx.viewManager.ShowChooserPopup("Выберите пользователя для привязки заказа", userNames);
                    // -1 means the popup was closed without a choice; the order keeps its waiter.
                    if (selectedIndex == -1)
                    {
                        _logger.InfoOrder("User doesn't select waiter", orderScreen.Order);
                        return;
                    }

                    _logger.InfoOrder($"Selected users[{selectedIndex}] = '{userNames[selectedIndex]}'", orderScreen.Order);
                    var userToAssign = users[selectedIndex];
                    TryAssignOrderToUser(ctx.operationService, orderScreen.Order, userToAssign, ctx.viewManager);
                }
            });
        }
        
        /// <summary>
        /// Catches any failure of the waiter change, logs it and shows its message in an error
        /// popup, so the screen change and edit callbacks never see the exception.
        /// </summary>
        private void TryAssignOrderToUser(IOperationService os, IOrder order, IUser userToAssign, IViewManager vm)
        {
            try
            {
                _logger.WarnOrder($"Try to assign order to '{userToAssign.Name}'", order);
                os.ChangeOrderWaiter(order, userToAssign, CredentialsHelper.GetCredentials());
            }
            catch (Exception e)
            {
                _logger.ErrorOrder($"Error on order to '{userToAssign.Name}'", order, e);
                vm.ShowErrorPopup($"Не удалось привязать заказ: {e.Message}");
            }
        }

        /// <summary>
        /// Starts the connection without awaiting it; failures are only logged through
        /// LogExceptions. The socket is pushed so the plugin's Dispose closes it.
        /// </summary>
        private void ConnectToWebsocket()
        {
            socket.InitSocketAsync().LogExceptions();
            subscriptions.Push(socket);
        }

        /// <summary>
        /// Called by the main terminal on every timer tick. It logs only when the flag actually
        /// changes, and returns null in every case.
        /// </summary>
        private string SetSocketState((bool state, string sessionId, int terminalNumber, Guid orderId) ctx)
        {
            if (SocketState != ctx.state)
            {
                _logger.Info("Socket state changed " + ctx.state);
                SocketState = ctx.state;
            }

            return null;
        }

        /// <summary>
        /// Sends the flag to every terminal in the host's group except the host itself. One
        /// terminal's failure does not stop the rest. For example, with four terminals including
        /// the host and one failing call, the log reads "1 of 3" with that exception's type name.
        /// </summary>
        private void SetSocketStateToTerminals(bool state)
        {
            var terminals = PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup());
            
            int terminalCount = 0;
            int errorCount = 0;
            string lastError = null;
            foreach (var terminal in terminals)
            {
                // When GetHostTerminal returns null, no id matches, so the host is called as well.
                if (terminal.Id != PluginContext.Operations.GetHostTerminal()?.Id)
                {
                    terminalCount++;
                    try
                    {
                        PluginContext.Operations.CallExternalOperation<bool, string>(MODULE_ID,
                            ServiceName,
                            "SetSocketState",
                            state, terminal);
                    }
                    catch (Exception e)
                    {
                        lastError = e.GetType().Name;
                        errorCount++;
                    }
                }
            }

            if (errorCount > 0)
            {
                _logger.Warn($"Socket state sync errors: {errorCount} of {terminalCount} terminals. Last error: {lastError}");
            }
        }

        /// <summary>
        /// Runs on each timer tick. The whole body is in a try block, so a failure is logged and
        /// the next tick runs normally.
        /// </summary>
        private void CheckAndReconnectSocket(object state)
        {
            try
            {
                if (Properties.Settings.Default.connect_to_socket)
                {
                    var socketState = socket.State;
                    _logger.Info("Socket state is " + socketState);
                    // A new address counts as a server change only when it is non-empty and
                    // differs from the socket's current server.
                    var newServer = settingsManager.GetAndUpdateWebSocketServerAddress();
                    var changedServer = false;
                    if (!string.IsNullOrEmpty(newServer) && newServer != socket.Server)
                    {
                        _logger.Info("Переключаем на новый сервер");
                        changedServer = true;
                    }
                    // Read again after the address lookup, so the decision uses the state closest
                    // to the reconnect.
                    socketState = socket.State;
                    // Connecting and Open count as alive. Every other WebSocketState value, such
                    // as None, Closed or Aborted, triggers a reconnect.
                    bool needToReconnect = socketState != WebSocketState.Connecting && socketState != WebSocketState.Open;
                    if (needToReconnect)
                    { 
                        // The flag is broadcast on every tick, changed or not; each receiving
                        // terminal logs only changes.
                        SocketState = false;
                        SetSocketStateToTerminals(false);
                    }
                    else
                    {
                        SocketState = true;
                        SetSocketStateToTerminals(true);
                    }
                    // A server change reconnects even an open socket, so it moves to the new
                    // address.
                    if (changedServer || needToReconnect)
                    {
                        socket.InitSocketAsync().LogExceptions();  
                    }
                    
                    if (needToReconnect)
                    {
                        // Отправляем старую квитанцию при перезапуске
                        socket.SendCallbackIfRequired();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error on check and reconnect socket", e);
            }
        }

        /// <summary>
        /// Takes a six-digit setup code typed in, a scanned QR barcode or a swiped card. It fetches
        /// settings with that code and shows any error. On success it turns on the socket
        /// connection and applies the settings to this terminal and the group.
        /// </summary>
        private void ReloadSettingsByUser((IViewManager viewManager, IReceiptPrinter _) ctx)
        {
            // The numeric tab accepts only whole numbers from 100000 to 999999.
            var result = ctx.viewManager.ShowExtendedInputDialog("Obdatec настройка", $"Введите код получения настроек или отсканируйте выданный QR код\r\nТекущий статус: {(string.IsNullOrWhiteSpace(Properties.Settings.Default.text) ? "Не настроен" : "Настроено")}", new ExtendedInputDialogSettings
            {
                NumericInputMode = NumericInputMode.IntegerOnly,
                TabTitleNumericString = "Код",
                MinDecimalValue = 100000,
                MaxDecimalValue = 999999,
                EnableCardSlider = true
            });
            
            if (result == null)
                return;
            
            // Typed text, barcode and card track 2 are tried in that order. Any other result type
            // leaves the code null, which is still passed to Connect.
            var settingsCode = (result as StringInputDialogResult)?.Result
                               ?? (result as BarcodeInputDialogResult)?.Barcode
                               ?? (result as CardInputDialogResult)?.Track2;

            ctx.viewManager.ChangeProgressBarMessage("Получение настроек");
            
            // An error can come from the out message or from a response without data. In the
            // second case the fallback is the response's message, then its status, then a fixed
            // text. For example, data null, message null and status "FAIL" give "FAIL".
            var settingsResponse = settingsManager.Connect(settingsCode, out var message);
            if (settingsResponse?.data == null)
                message ??= settingsResponse?.message ?? settingsResponse?.status ?? "Ошибка";
            if (!string.IsNullOrEmpty(message))
            {
                if (message.Contains("{"))
                {
                    try
                    {
                        // The text before the first brace is dropped before parsing. So unless a
                        // "message" field is found, the popup shows the text starting at that
                        // brace, even when parsing fails. For example, a text ending in
                        // {"message":"Code expired"} shows "Code expired".
                        message = message.Substring(message.IndexOf('{'));
                        message = JsonConvert.DeserializeObject<JObject>(message).GetValue("message")?.ToString() ?? message;
                    }
                    catch (JsonException)
                    {
                        // Not one JSON object: the text is shown as it is.
                    }
                }
                ctx.viewManager.ShowErrorPopup(message);
                return;
            }
            
            // The first successful setup turns the connection setting on and saves it. From then
            // on the timer opens the socket within one tick.
            if (!Properties.Settings.Default.connect_to_socket)
            {
                Properties.Settings.Default.connect_to_socket = true;
                SettingsSaver.SafeSaveSettings();
                // The timer opens the socket from now on, so it is closed with the plugin.
                subscriptions.Push(socket);
            }

            ctx.viewManager.ChangeProgressBarMessage("Обновляем и синхронизируем настройки с остальными терминалами");
            
            // Runs only when no error message came back, so settingsResponse carries data here.
            settingsManager.ApplyAndSyncMainTerminalSettings(settingsResponse, ctx.viewManager);
        }

        /// <summary>
        /// ExceptionObject is not always an Exception, so the fallback logs whatever object was
        /// thrown as text.
        /// </summary>
        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            var ex = e.ExceptionObject as Exception;
            if (ex != null)
            {
                _logger.Error("Unhandled exception in plugin", ex);
            }
            else
            {
                _logger.Error($"Unhandled exception in plugin: {e.ExceptionObject}");
            }
        }

        /// <summary>
        /// Writes all settings in one log line, with the pin replaced by a marker and every other
        /// value written as it is stored. A failure while building the line is logged instead of
        /// stopping the constructor.
        /// </summary>
        private void LogSettings()
        {
            try
            {
                _logger.Info("Current settings: pin = " + MaskSecret(Properties.Settings.Default.pin) +
                             ", websocket_server = " + Properties.Settings.Default.websocket_server +
                             $", {nameof(Properties.Settings.Default.paymentHoldTimeout)} = {Properties.Settings.Default.paymentHoldTimeout}, " +
                             "precheque_url = " + Properties.Settings.Default.precheque_url +
                             $", {nameof(Properties.Settings.Default.print_precheque)} = {Properties.Settings.Default.print_precheque}, " +
                             $"{nameof(Properties.Settings.Default.timeout)} = {Properties.Settings.Default.timeout}, " +
                             $"{nameof(Properties.Settings.Default.connect_to_socket)} = {Properties.Settings.Default.connect_to_socket}, " +
                             "cloudSettings_Url = " + Properties.Settings.Default.cloudSettings_Url +
                             $", {nameof(Properties.Settings.Default.menu_upload_enabled)} = {Properties.Settings.Default.menu_upload_enabled}, " +
                             "menu_upload_schedule = " + Properties.Settings.Default.menu_upload_schedule +
                             $", {nameof(Properties.Settings.Default.start_upload_random_delay_min)} = {Properties.Settings.Default.start_upload_random_delay_min}, " +
                             $"{nameof(Properties.Settings.Default.menu_upload_retries)} = {Properties.Settings.Default.menu_upload_retries}, " +
                             $"{nameof(Properties.Settings.Default.menu_upload_retry_delay_sec)} = {Properties.Settings.Default.menu_upload_retry_delay_sec}, " +
                             $"{nameof(Properties.Settings.Default.menu_max_file_size_bytes)} = {Properties.Settings.Default.menu_max_file_size_bytes}, " +
                             $"{nameof(Properties.Settings.Default.menu_upload_debounce_ms)} = {Properties.Settings.Default.menu_upload_debounce_ms}, " +
                             $"{nameof(Properties.Settings.Default.menu_upload_retry_backoff_multiplier)} = {Properties.Settings.Default.menu_upload_retry_backoff_multiplier}, " +
                             $"{nameof(Properties.Settings.Default.menu_upload_max_retry_delay_sec)} = {Properties.Settings.Default.menu_upload_max_retry_delay_sec}, " +
                             $"{nameof(Properties.Settings.Default.stopList_push_enabled)} = {Properties.Settings.Default.stopList_push_enabled}, " +
                             $"{nameof(Properties.Settings.Default.stopList_push_debounce_ms)} = {Properties.Settings.Default.stopList_push_debounce_ms}, " +
                             $"{nameof(Properties.Settings.Default.stopList_push_retries)} = {Properties.Settings.Default.stopList_push_retries}, " +
                             $"{nameof(Properties.Settings.Default.stopList_push_retry_delay_sec)} = {Properties.Settings.Default.stopList_push_retry_delay_sec}, " +
                             $"{nameof(Properties.Settings.Default.stopList_push_retry_backoff_multiplier)} = {Properties.Settings.Default.stopList_push_retry_backoff_multiplier}, " +
                             $"{nameof(Properties.Settings.Default.stopList_push_max_retry_delay_sec)} = {Properties.Settings.Default.stopList_push_max_retry_delay_sec}, " +
                             "qr_size = " + Properties.Settings.Default.qr_size +
                             $", {nameof(Properties.Settings.Default.qr_split_footer)} = {Properties.Settings.Default.qr_split_footer}, " +
                             "saved_websocket_server = " + Properties.Settings.Default.saved_websocket_server +
                             ", text = " + Properties.Settings.Default.text +
                             $", {nameof(Properties.Settings.Default.print_items_after_prepay_request)} = {Properties.Settings.Default.print_items_after_prepay_request}, " +
                             $"{nameof(Properties.Settings.Default.can_assign_created_order_to_another_waiter)} = {Properties.Settings.Default.can_assign_created_order_to_another_waiter}, " +
                             "prepay_delivery_cancel_clause_name = " + Properties.Settings.Default.prepay_delivery_cancel_clause_name +
                             ", waiter_roles_names = " + Properties.Settings.Default.waiter_roles_names
                );
            }
            catch (Exception e)
            {
                _logger.Error("Error on log settings", e);
            }
        }
        
        /// <summary>
        /// Reveals only whether a value is present: an empty or null value gives "&lt;empty&gt;",
        /// anything else gives "&lt;set&gt;". No character of the value reaches the log.
        /// </summary>
        internal static string MaskSecret(string value)
        {
            return string.IsNullOrEmpty(value) ? "<empty>" : "<set>";
        }

        /// <summary>
        /// Builds the services in dependency order: settingsManager first, then the objects that
        /// take it. The managers come before pendingPrepayManager, which needs
        /// ordersSessionsManager, and before orderChangeNotificationManager, which needs
        /// pendingPrepayManager. menuTransferProvider comes before stoplistProvider, which takes
        /// it. Each object is pushed for disposal except commandHandlerFactory.
        /// </summary>
        private void InitServices()
        {
            // Setting names are given with nameof, so removing or renaming one of these settings
            // fails at compile time instead of passing a stale string.
            settingsManager = new SettingsManager(MODULE_ID, ServiceName, 
                nameof(Properties.Settings.Default.paymentHoldTimeout),
                nameof(Properties.Settings.Default.text),
                nameof(Properties.Settings.Default.precheque_url),
                nameof(Properties.Settings.Default.print_precheque),
                nameof(Properties.Settings.Default.print_items_after_prepay_request),
                nameof(Properties.Settings.Default.can_assign_created_order_to_another_waiter),
                nameof(Properties.Settings.Default.prepay_delivery_cancel_clause_name),
                nameof(Properties.Settings.Default.waiter_roles_names),
                nameof(Properties.Settings.Default.connect_to_socket),
                nameof(Properties.Settings.Default.menu_upload_enabled),
                nameof(Properties.Settings.Default.menu_upload_schedule),
                nameof(Properties.Settings.Default.start_upload_random_delay_min),
                nameof(Properties.Settings.Default.menu_upload_retries),
                nameof(Properties.Settings.Default.menu_upload_retry_delay_sec),
                nameof(Properties.Settings.Default.menu_max_file_size_bytes),
                nameof(Properties.Settings.Default.menu_upload_debounce_ms),
                nameof(Properties.Settings.Default.menu_upload_retry_backoff_multiplier),
                nameof(Properties.Settings.Default.menu_upload_max_retry_delay_sec),
                nameof(Properties.Settings.Default.stopList_push_enabled),
                nameof(Properties.Settings.Default.stopList_push_debounce_ms),
                nameof(Properties.Settings.Default.stopList_push_retries),
                nameof(Properties.Settings.Default.stopList_push_retry_delay_sec),
                nameof(Properties.Settings.Default.stopList_push_retry_backoff_multiplier),
                nameof(Properties.Settings.Default.stopList_push_max_retry_delay_sec)
            );
            // Called before any other service is constructed with settingsManager.
            settingsManager.Init();
            subscriptions.Push(settingsManager);
            ordersTablesManager = new OrdersTablesManager();
            subscriptions.Push(ordersTablesManager);
            billChequePrinter = new BillChequePrinter();
            subscriptions.Push(billChequePrinter);
            troubleManager = new TroubleManager(settingsManager);
            subscriptions.Push(troubleManager);
            ordersSessionsManager = new OrdersSessionsManager();
            subscriptions.Push(ordersSessionsManager);
            pendingPrepayManager = new PendingPrepayManager(ordersSessionsManager);
            subscriptions.Push(pendingPrepayManager);
            orderChangeNotificationManager = new OrderChangeNotificationManager(settingsManager, pendingPrepayManager);
            subscriptions.Push(orderChangeNotificationManager);
            menuTransferProvider = new MenuTransferProcessor(settingsManager);
            subscriptions.Push(menuTransferProvider);
            stoplistProvider = new StoplistPushProcessor(settingsManager, menuTransferProvider);
            subscriptions.Push(stoplistProvider);
            
            // Create command handler factory with all dependencies
            commandHandlerFactory = new CommandHandlerFactory(
                settingsManager,
                ordersTablesManager,
                troubleManager,
                ordersSessionsManager,
                pendingPrepayManager,
                menuTransferProvider,
                stoplistProvider,
                orderChangeNotificationManager);
        }
    }
}
