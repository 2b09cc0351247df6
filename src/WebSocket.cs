/*
 * Keeps a client WebSocket open to a configured server, reads JSON requests from it and answers
 * each one with a JSON response that acts on the host terminal's orders, tables and pay screens.
 * InitSocketAsync builds the connection with a bearer token and starts ListenSocketAsync without
 * awaiting it. That loop joins message fragments and awaits HandleMessageAsync for each full
 * message, so requests are handled one at a time. HandleMessageAsync switches on pluginMethod and
 * fills a response that echoes the request's identifying fields. Its finally block sends the
 * response and records it with its time, so SendCallbackIfRequired can post it over HTTP if the
 * socket fails soon after. BEGIN_PAYMENT holds an order through a continuous operation that waits
 * on a per-order semaphore; PAY_AND_CLOSE runs its payment steps through that held session and
 * releases it with UnblockOrder at the end.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.View;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Resto.Front.Api.ZenbeNo.Exceptions;
using Resto.Front.Api.ZenbeNo.Extensions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.LogSender;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;
using Resto.Front.Api.ZenbeNo.Properties;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Troubles;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Resto.Front.Api.ZenbeNo
{
    public class Websocket : IDisposable
    {
        /// <summary>
        /// Starts as the settings' WebSocket address in the constructor. InitSocketAsync replaces
        /// it with the result of GetAndUpdateWebSocketServerAddress before it builds the URI.
        /// </summary>
        public string Server;

        /// <summary>
        /// These are static, so every instance shares them. InitSocketAsync sets them from the host
        /// restaurant and terminal group, and they go into the URI, the token, response data and
        /// error descriptions. With no host restaurant, OrganizationId and CrmId become null and
        /// show as empty text in the interpolated strings.
        /// </summary>
        public static string OrganizationId;
        public static string CrmId;
        public static string TerminalId;

        private Uri uri;
        /// <summary>
        /// Cancelled only in Dispose. Its token stops ListenSocketAsync and is passed to
        /// ConnectAsync and to every SendAsync of a response.
        /// </summary>
        private CancellationTokenSource source = new CancellationTokenSource();

        /// <summary>
        /// The most recent serialized response; lastSendTime holds the moment it was recorded. Both
        /// are written and read only under callbackSemaphore. SendCallbackIfRequired posts this
        /// text over HTTP when that moment is recent enough, then sets lastSendTime back to
        /// MinValue so the same response goes out only once.
        /// </summary>
        private string lastSentData;

        /// <summary>
        /// MinValue means there is nothing to repost: the time elapsed since it is thousands of
        /// years in seconds, so the timeout test in SendCallbackIfRequired fails.
        /// </summary>
        private DateTime lastSendTime = DateTime.MinValue;

        /// <summary>
        /// A one-slot lock that is not reentrant. An action run under WithCallbackSemaphoreLock or
        /// WithCallbackSemaphoreLockAsync must not call either helper again, or it waits on itself.
        /// </summary>
        private readonly SemaphoreSlim callbackSemaphore = new SemaphoreSlim(1, 1);
        private bool isWebSocketConnected = false;
        private readonly SettingsManager settingsManager;
        private readonly OrdersManager ordersManager;
        private readonly TroubleManager troubleManager;
        private static readonly PluginLogger _logger = new PluginLogger("Websocket");

        /// <summary>
        /// Cancels the token first, so the listen loop's next check or pending receive sees the
        /// cancellation, then closes and disposes the socket and the callback lock. Semaphores of
        /// held orders are disposed, but they are not released and their entries stay in both maps.
        /// Any exception on the way is logged, not thrown.
        /// </summary>
        public void Dispose()
        {
            try
            {
                source.Cancel();
                source.Dispose();

                // Close runs after the token source is disposed, but it makes its own 500 ms token
                // and does not need the disposed one.
                Close();
                ws_native?.Dispose();
                callbackSemaphore?.Dispose();
                lock (semaphores)
                    foreach (var sm in semaphores)
                    {
                        sm.Value?.Dispose();
                    }
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error on dispose WebSocket", ex);
            }
        }

        /// <summary>
        /// Made once per InitSocketAsync call from the three ids. It is sent as a bearer token both
        /// in the socket's handshake header and in the HTTP request of SendCallback.
        /// </summary>
        private string serviceToken;
        /// <summary>
        /// Null until InitSocketAsync runs, which creates a new socket on each call.
        /// ListenSocketAsync and the send in HandleMessageAsync read its State directly, so
        /// InitSocketAsync must come first.
        /// </summary>
        private ClientWebSocket ws_native = null;

        /// <summary>
        /// Reports Closed while no socket exists, so this can be read before the first init.
        /// </summary>
        public WebSocketState State => ws_native?.State ?? WebSocketState.Closed;
        /// <summary>
        /// Gives a fixed text instead of failing when no socket exists. With a socket it passes on
        /// the socket's own value, which may be null before any close.
        /// </summary>
        public string CloseStatusDescription
        {
            get
            {
                if (ws_native != null)
                {
                    return ws_native.CloseStatusDescription;
                }
                else
                {
                    return "Native socket is null";
                }
            }
        }

        /// <summary>
        /// One semaphore per held order. Releasing it ends the continuous operation that keeps the
        /// order held. Keyed by order id, so one order can have only one hold. The receive loop and
        /// the holds' threads share both maps: each access takes a lock on this one.
        /// </summary>
        private Dictionary<Guid, System.Threading.Semaphore> semaphores = new Dictionary<Guid, System.Threading.Semaphore>();
        /// <summary>
        /// Holds the IOperationService each hold's continuous operation received;
        /// GetOperationServiceFromSessionsOrDefault gives it to PAY_AND_CLOSE. BEGIN_PAYMENT and
        /// CANCEL_PAYMENT treat a key here as meaning the order is held.
        /// </summary>
        private Dictionary<Guid, IOperationService> blockedOrdersSessions = new Dictionary<Guid, IOperationService>();

        /// <summary>
        /// Only stores the managers and the first server address; no connection is made until
        /// InitSocketAsync.
        /// </summary>
        public Websocket(SettingsManager settingsManager, OrdersManager ordersManager, TroubleManager troubleManager)
        {
            _logger.SignedInfo("Start socket");
            this.Server = settingsManager.WebSocketServer;
            this.settingsManager = settingsManager;
            this.ordersManager = ordersManager;
            this.troubleManager = troubleManager;
        }
        

        /// <summary>
        /// Builds and connects a fresh socket, then starts the receive loop without awaiting it, so
        /// the method returns once the connect attempt ends. The result is true on every path, a
        /// failed connect included. A WebSocketException reposts the last response through
        /// SendCallbackIfRequired; any other exception only shows an error message at the terminal.
        /// </summary>
        internal async Task<bool> InitSocketAsync()
        {
            _logger.SignedInfo("Init socket start");
            try
            {
                // The handler returns true only when sslPolicyErrors is None, that is, when the
                // standard certificate validation found no error.
                ServicePointManager.ServerCertificateValidationCallback += (sender, cert, chain, sslPolicyErrors) =>
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };

                OrganizationId = PluginContext.Operations.GetHostRestaurant()?.DepartmentId.ToString();
                CrmId = PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString();
                TerminalId = PluginContext.Operations.GetHostTerminalsGroup().Id.ToString();
                // The token is derived from the three ids, so they must be read before it is made
                // and before the URI is built.
                serviceToken = PaymentServiceTokenGenerator.GenerateToken(OrganizationId, TerminalId, CrmId);

                ws_native = new ClientWebSocket();
                ws_native.Options.SetRequestHeader("Authorization", "Bearer " + serviceToken);
                // 64 KB receive and send buffers. ListenSocketAsync receives into an array of the
                // same size, and a longer message arrives as several fragments that it joins.
                ws_native.Options.SetBuffer(65536, 65536);
                // The client sends keep-alive frames every 10 seconds, so an idle connection still
                // carries traffic.
                ws_native.Options.KeepAliveInterval = TimeSpan.FromSeconds(10);

                Server = settingsManager.GetAndUpdateWebSocketServerAddress();

                // The query carries the organization, terminal group and CRM ids and the plugin
                // file version. "/ws" is appended to Server as it is given, so a trailing slash on
                // Server yields a double slash in the path.
                uri = new Uri($"{Server}/ws?organizationId={OrganizationId}&terminalId={TerminalId}&crmId={CrmId}&version={ZenbeNo.FileVersion}");

                _logger.SignedInfo($"Connect socket to: '{uri.ToString()}'");
                await ws_native.ConnectAsync(uri, source.Token);
                isWebSocketConnected = true;
                _logger.SignedInfo("Connected");
                PluginContext.Operations.AddNotificationMessage($"ZenbeNo: Соединение установлено", "ZenbeNo");
                _logger.SignedInfo("State: " + ws_native.State.ToString());
            }
            catch (WebSocketException e)
            {
                _logger.SignedError("Init socket failed", e);
                isWebSocketConnected = false;
                // Not awaited: the repost of the last response goes on while the method moves on
                // to start the listen loop.
                SendCallbackIfRequired();
            }
            catch (Exception e2)
            {
                _logger.SignedError("Init socket failed", e2);
                PluginContext.Operations.AddErrorMessage("ZenbeNo: Соединение не установлено. Обратитесь к администратору", "ZenbeNo");
            }

            try
            {
                // Started even after a failed connect. In that case the socket is not Open, so the
                // loop disposes it and stops on its first pass. If no socket was ever created,
                // reading its State throws, and the loop's general catch ends it.
                ListenSocketAsync(source.Token).LogExceptions();
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e);
            }

            return true;
        }

        /// <summary>
        /// Receives one fragment per pass and pauses one second after every pass in its finally
        /// block, breaks included. A full text message is handled before the next receive, so
        /// messages are processed strictly in order. The loop ends without reconnecting when the
        /// socket is not Open, a Close frame arrives, the token is cancelled or any other error
        /// occurs. In the last case the last response is reposted first.
        /// </summary>
        public async Task ListenSocketAsync(CancellationToken token)
        {
            _logger.SignedInfo("Start listen socket");

            // Text collected across fragments until EndOfMessage. It is cleared only after the
            // message has been handled.
            string message = "";
            var decoder = Encoding.UTF8.GetDecoder();

            while (true)
            {
                try
                {
                    token.ThrowIfCancellationRequested();
                    _logger.SignedInfo("Socket state: " + ws_native.State.ToString());
                    // A socket that is still connecting is checked again. The continue still runs
                    // the finally, so each check waits one second.
                    if (ws_native.State == WebSocketState.Connecting)
                    {
                        continue;
                    }
                    // A new 64 KB array is made on every pass, the same size as the receive buffer
                    // set in InitSocketAsync.
                    var buffer = new ArraySegment<byte>(new byte[65536]);

                    // The "Reconnect" log only marks the stop: this method disposes the socket and
                    // returns, and it does not reconnect.
                    if (ws_native.State != WebSocketState.Open)
                    {
                        ws_native.Dispose();
                        _logger.SignedInfo("Reconnect");
                        break;
                    }

                    if (ws_native.State == WebSocketState.Open)
                    {
                        var result = await ws_native.ReceiveAsync(buffer, token);
                        _logger.SignedInfo("Result type: " + result.MessageType.ToString());

                        // A Close frame ends the loop, and the socket is disposed without sending
                        // a close of its own. A Binary frame matches neither branch and is
                        // dropped.
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            ws_native.Dispose();
                            _logger.SignedInfo("Reconnect");
                            break;
                        }
                        else if (result.MessageType == WebSocketMessageType.Text)
                        {
                            // The one decoder keeps a multi-byte UTF-8 character split across
                            // two fragments whole.
                            var chars = new char[decoder.GetCharCount(buffer.Array, 0, result.Count)];
                            decoder.GetChars(buffer.Array, 0, result.Count, chars, 0);
                            message += new string(chars);
                            // The log shows the text collected so far, so a message split into
                            // fragments is logged once per fragment, longer each time.
                            _logger.SignedInfo($"Receive: ({result.EndOfMessage.ToString()}): {message}");
                            if (result.EndOfMessage)
                            {
                                // Awaited inside the loop: the next fragment is not read until
                                // this message's response has been recorded and its send started.
                                // HandleMessageAsync catches its own errors, so a bad message does
                                // not end the loop.
                                await HandleMessageAsync(message);
                                message = "";
                            }
                        }
                    }
                }
                catch (OperationCanceledException e)
                {
                    // The cancellation comes through the token that Dispose cancels. The loop
                    // stops without a callback.
                    _logger.SignedInfo("Task canceled");
                    break;
                }
                catch (Exception oce)
                {
                    var ex = oce.GetInnerException();
                    _logger.SignedError("Error", ex);
                    _logger.SignedInfo("Reconnect");
                    // After any other error, the last response is reposted if it is still recent,
                    // because the socket may not have delivered it. The loop then ends.
                    SendCallbackIfRequired();
                    break;
                }
                finally
                {
                    // The delay is not tied to the token, so even a cancelled or failed pass waits
                    // the full second before the method returns.
                    await Task.Delay(1000);
                }
            }
        }

        /// <summary>
        /// Parses one request, runs the matching case and builds one response for it. Cases report
        /// by setting fields on response and leaving the switch with break. The catch blocks below
        /// turn exceptions into error responses, and the finally serializes and sends whatever was
        /// set. Text that does not parse as a WebSocketRequest, or the JSON null, fails before the
        /// response exists and is only logged by the outer catch. An unknown pluginMethod matches
        /// no case, and its response carries only the echoed fields.
        /// </summary>
        private async Task HandleMessageAsync(string text)
        {
            try
            {
                _logger.SignedInfo($"Handle message: {text}");
                var request = JsonConvert.DeserializeObject<WebSocketRequest>(text);
                // The identifying fields are copied from the request, so the answer carries the
                // same id and routing values as the request it answers.
                var response = new WebSocketResponse
                {
                    id = request.id,
                    pluginMethod = request.pluginMethod,
                    pluginModuleId = request.pluginModuleId,
                    organizationId = request.organizationId,
                    crmId = request.crmId,
                    terminalId = request.terminalId,
                    pluginName = request.pluginName
                };
                var sendResponse = true;

                try
                {
                    switch (request.pluginMethod)
                    {
                        // Lists the terminals of the host's terminal group, each with its id, its
                        // name and the address from TryGetTerminalAddress.
                        case Methods.GET_STATIONS:
                            {
                                var stations = PluginContext.Operations.GetTerminalsGroupTerminals(PluginContext.Operations.GetHostTerminalsGroup());
                                response.success = true;
                                response.data = new { stations = stations.Select(x => new { id = x.Id, name = x.Name, address = x.TryGetTerminalAddress() }) };
                            }
                            break;
                        case Methods.PAY_AND_CLOSE: // Оплатить
                            {
                                // The flow checks the settings and the order state, snaps the sum
                                // to the amount left, bills the order if needed, adds external
                                // payment items tagged with request.id, and pays the order once
                                // its items cover ResultSum. A break anywhere below leaves the
                                // switch and runs the finally, which ends any hold on the order.
                                var data = ((JToken)request.data).ToObject<PaymentRequest>();
                                // Uses the held order's session when BEGIN_PAYMENT has put one in
                                // place, otherwise the default operations. The fallback helper
                                // switches to the default if that session fails with a remoting
                                // error.
                                var operService = GetOperationServiceFromSessionsOrDefault(data.orderId);
                                try
                                {
                                    var orderId = data.orderId;
                                    var payment_type = ZenbeNo.PaymentType;
                                    var discount_type = ZenbeNo.DiscountType;

                                    // Every payment item added below uses this type, and repeat
                                    // detection looks for it, so without it the request is
                                    // refused.
                                    if (payment_type == null)
                                    {
                                        response.success = false;
                                        response.description = $"crmId: {CrmId} Incorrect plugin settings";
                                        response.errorCode = WebSocketErrorCode.INTERNAL_ERROR;
                                        break;
                                    }

                                    // A discount is booked as a payment item of DiscountType, so a
                                    // positive discount needs that type; a zero discount does not.
                                    if (discount_type == null && data.discount > 0)
                                    {
                                        response.success = false;
                                        response.description = $"crmId: {CrmId} Discount not registered";
                                        response.errorCode = WebSocketErrorCode.DISCOUNT_NOT_REGISTERED;
                                        break;
                                    }

                                    var order = PluginContext.Operations.GetOrderById(orderId);

                                    if (order.Status == OrderStatus.Deleted)
                                    {
                                        response.success = false;
                                        response.description = $"crmId: {CrmId} Order deleted";
                                        response.errorCode = WebSocketErrorCode.ORDER_DELETED;
                                        break;
                                    }

                                    // A closed order counts as success only when one of its items
                                    // of the configured type carries request.id, which means this
                                    // same request already paid it. A closed order paid in any
                                    // other way gives CLOSED.
                                    if (order.Status == OrderStatus.Closed)
                                    {
                                        // CustomData holds serialized PaymentData whose id is the
                                        // request id, written when an item is added below.
                                        // Matching it marks a retry of the same request; this test
                                        // recurs throughout the file.
                                        if (order.Payments.FirstOrDefault(x => x.Type.Id == payment_type.Id && ((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData != null && JsonConvert.DeserializeObject<PaymentData>(((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData).id == request.id) != null)
                                        {
                                            response.success = true;
                                            response.data = new { order = new List<Order> { OrderConverter.ConvertToOrder(order, isClosed: true) }, crmId = CrmId };
                                        }
                                        else
                                        {
                                            response.success = false;
                                            response.description = $"crmId: {CrmId} Order already closed";
                                            response.errorCode = WebSocketErrorCode.CLOSED;
                                        }
                                        break;
                                    }

                                    // An amount within one unit of what is left is snapped to it.
                                    // Example: ResultSum 1000.40, processed 0, sum 1000, discount
                                    // 0 gives a gap of 0.40, below 1, so sum becomes 1000.40. With
                                    // discount 100, a sum of 900 becomes 900.40.
                                    if (Math.Abs(data.sum + data.discount - (order.ResultSum - order.ProcessedPaymentsSum)) < 1)
                                    {
                                        _logger.SignedInfo($"Change sum, was {data.sum}");
                                        data.sum = order.ResultSum - order.ProcessedPaymentsSum - data.discount;
                                    }

                                    // A retry of the same request skips the exact sum test,
                                    // because its own earlier item may already be counted in
                                    // ProcessedPaymentsSum. Any other request must match what is
                                    // left exactly after snapping.
                                    if (order.Payments.Any(x => x.Type.Id == payment_type.Id && ((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData != null && JsonConvert.DeserializeObject<PaymentData>(((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData).id == request.id))
                                    {
                                        _logger.SignedInfo($"Skip CheckSumForPayment {data.sum}. It's repeat request");
                                        _logger.SignedInfo($"Payments: { JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                    }
                                    else if (data.sum + data.discount != order.ResultSum - order.ProcessedPaymentsSum)
                                    {
                                        response.success = false;
                                        response.description = $"crmId: {CrmId} Sum {data.sum} does not match order total {order.ResultSum - order.ProcessedPaymentsSum}";
                                        response.errorCode = WebSocketErrorCode.SUM_MISMATCH;
                                        break;
                                    }

                                    // An order not yet in Bill first gets its unprinted cooking
                                    // items printed and is then billed. The order is re-read after
                                    // each step so the next call gets its current state. These
                                    // calls use operService directly, without the remoting
                                    // fallback.
                                    if (order.Status != OrderStatus.Bill)
                                    {
                                        // Only items with no PrintTime that are cooking items go
                                        // to print; an empty list skips the print call.
                                        var not_printed_items = order.Items.Where(x => !x.PrintTime.HasValue).Where(x => x is IOrderCookingItem).Select(x => x as IOrderCookingItem).ToList();
                                        if (not_printed_items.Count > 0)
                                        {
                                            operService.PrintOrderItems(order, not_printed_items, CredentialsHelper.GetCredentials());
                                        }
                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                        operService.BillOrder(order, 60, CredentialsHelper.GetCredentials());
                                        order = PluginContext.Operations.GetOrderById(order.Id);
                                    }

                                    // Placeholder data for any path below that does not replace
                                    // it.
                                    response.data = new object();

                                    // Only a positive sum enters the payment steps. With a sum of
                                    // zero or less, nothing is paid and the response leaves the
                                    // switch with the placeholder data.
                                    if (data != null && data.sum > 0)
                                    {
                                        // Asks whether the order must be divided between cash
                                        // registers before payment. The split path pays each part
                                        // separately; the other path pays the whole order.
                                        var check_result = PluginContext.Operations.NeedToSplitOrderBeforePayment(order);
                                        if (check_result.CheckSplitRequiredResult == CheckSplitRequiredResult.Split)
                                        {
                                            _logger.SignedInfo("CheckSplitRequired");

                                            // The split returns a list of parts. Each part is paid
                                            // from the request's remaining sum in list order until
                                            // the sum runs out.
                                            var orders = TryExecuteOperationWithIOperationServiceFallback(orderId, operService,
                                                os => os.SplitOrderBetweenCashRegisters(PluginContext.Operations.GetOrderById(orderId), CredentialsHelper.GetCredentials()));
                                            var returnedOrders = new List<Order>();
                                            for (int idx = 0; idx < orders.Count; idx++)
                                            {
                                                var new_order = orders[idx];
                                                check_result = PluginContext.Operations.NeedToSplitOrderBeforePayment(PluginContext.Operations.GetOrderById(new_order.Id)); // Чек на дату оплаты. PointOfSale может быть null, если закончилась дата фискализации. Тогда делать ничего не надо.
                                                // Each part takes as much of the remaining sum as it
                                                // still lacks; its Payments come from the split
                                                // result, not from a fresh read. Example: sum 900,
                                                // discount 100, parts of 600 and 400 with no items:
                                                // part one takes 600 and leaves 300, and part two
                                                // takes min(300, 400) = 300.
                                                var paid_sum = Math.Min(data.sum, new_order.ResultSum - new_order.Payments.Sum(a => a.Sum));

                                                _logger.SignedInfo($"AddExternalPaymentItem {paid_sum}");
                                                // A zero share, as when earlier parts used up the
                                                // sum, adds no item, but the part can still take
                                                // discount below.
                                                if (paid_sum == 0)
                                                {
                                                    _logger.SignedInfo("Sum is 0, continue");
                                                }
                                                else
                                                {
                                                    TryExecuteOperationWithIOperationServiceFallback(orderId, operService, os => os.AddExternalPaymentItem(
                                                        paid_sum,
                                                        false,
                                                        new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(new PaymentData { id = request.id, name = check_result?.PointOfSale?.Name }) },
                                                        null,
                                                        payment_type,
                                                        PluginContext.Operations.GetOrderById(new_order.Id),
                                                        CredentialsHelper.GetCredentials()
                                                    ));
                                                }

                                                // The discount covers what the part still lacks
                                                // after the sum, under the discount type.
                                                var paid_discount = Math.Min(data.discount, new_order.ResultSum - new_order.Payments.Sum(a => a.Sum) - paid_sum);
                                                // Continuing the example: part one lacks 600 - 0 -
                                                // 600 = 0 and gets no discount; part two lacks 400 -
                                                // 0 - 300 = 100 and takes the whole discount of 100.
                                                // new_order is not re-read after the sum item, so
                                                // paid_sum is subtracted by hand.
                                                if (paid_discount > 0)
                                                {
                                                    TryExecuteOperationWithIOperationServiceFallback(orderId, operService, os => os.AddExternalPaymentItem(
                                                        paid_discount,
                                                        false,
                                                        new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(new PaymentData { id = request.id, name = check_result?.PointOfSale?.Name }) },
                                                        null,
                                                        discount_type,
                                                        PluginContext.Operations.GetOrderById(new_order.Id),
                                                        CredentialsHelper.GetCredentials()
                                                    ));
                                                    data.discount -= paid_discount;
                                                }

                                                // Both remainders shrink as the parts take them, so
                                                // each later part sees only what is left.
                                                data.sum -= paid_sum;
                                                // The part is re-read so the items just added are
                                                // visible. The converted part carries this part's
                                                // PointOfSale from the recheck above.
                                                var new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);
                                                returnedOrders.Add(OrderConverter.ConvertToOrder(PluginContext.Operations.GetOrderById(new_order.Id), check_result.PointOfSale));
                                                // PayOrder runs only for a part whose items cover
                                                // its ResultSum. A part that is still short stays
                                                // unpaid and is only logged.
                                                if (new_order_with_payment.Payments.Sum(a => a.Sum) >= new_order_with_payment.ResultSum)
                                                {
                                                    _logger.SignedInfo("PayOrder");
                                                    try
                                                    {
                                                        TryExecuteOperationWithIOperationServiceFallback(orderId, operService, os =>
                                                            os.PayOrder(new_order_with_payment, true, CredentialsHelper.GetCredentials()));
                                                    }
                                                    catch (EntityAlreadyInUseException)
                                                    {
                                                        _logger.SignedError("Заказ заблокирован");
                                                        response.success = false;
                                                        response.description = $"crmId: {CrmId} Заказ заблокирован";
                                                        response.errorCode = WebSocketErrorCode.ORDER_BLOCKED;
                                                        PluginContext.Operations.AddErrorMessage($"ObdatecQR - заказ заблокирован. Необходимо выйти из заказа.", "ObdatecQR");
                                                        // A held part is skipped and the loop moves on to
                                                        // the next part. The ORDER_BLOCKED answer stays
                                                        // after the loop.
                                                        continue;
                                                    }
                                                    catch (Resto.Front.Api.Exceptions.PaymentActionFailedException pe)
                                                    {
                                                        // Rethrown to this case's outer catch. That catch
                                                        // answers PAYMENT_ERROR, or passes the exception on
                                                        // when the payment was processed externally.
                                                        _logger.SignedInfo($"PaymentActionFailedException on pay and close: {pe}. Details: {pe.Details}");
                                                        throw;
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        _logger.SignedError("Error", e);
                                                        // After any other failure the part is re-read. If
                                                        // its item of the configured type was already
                                                        // processed externally, the original exception goes
                                                        // on; otherwise a plain Exception with the same
                                                        // message is thrown. Either way it reaches this
                                                        // case's general catch.
                                                        new_order_with_payment = PluginContext.Operations.GetOrderById(new_order.Id);
                                                        if (new_order_with_payment.Payments.FirstOrDefault(x => x.Type.Id == ZenbeNo.PaymentType.Id)?.IsProcessedExternally ?? false)
                                                        {
                                                            throw e;
                                                        }
                                                        else
                                                        {
                                                            throw new System.Exception(e.Message);
                                                        }
                                                    }
                                                }
                                                else
                                                {
                                                    _logger.SignedInfo($"Skip PayOrder. Payments.Sum(a => a.Sum): {new_order_with_payment.Payments.Sum(a => a.Sum)}");
                                                }
                                            }
                                            // The answer names the original order id, not the
                                            // parts, and success is false when any part hit
                                            // ORDER_BLOCKED. sum is the amount left, cut to whole
                                            // units: 250.75 left gives 250.
                                            order = PluginContext.Operations.GetOrderById(data.orderId);
                                            response.success = response.errorCode != WebSocketErrorCode.ORDER_BLOCKED;
                                            response.data = new { order = order.Id, status = order.Status.ToString(), sum = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum), crmId = CrmId };

                                        }
                                        else
                                        {
                                            // Without a split, a retry of the same request skips
                                            // adding items and goes straight to the pay step.
                                            if (order.Payments.Any(x => x.Type.Id == payment_type.Id && ((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData != null && JsonConvert.DeserializeObject<PaymentData>(((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData).id == request.id))
                                            {
                                                _logger.SignedInfo($"Skip AddExternalPaymentItem {data.sum}");
                                                _logger.SignedInfo($"Payments: { JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                            }
                                            else
                                            {
                                                // Payment items still in Processing status are
                                                // removed first. A failure to remove one is logged,
                                                // and the rest are still tried.
                                                foreach (var processingPayment in order.Payments.Where(a => a.Status == PaymentStatus.Processing))
                                                {
                                                    try
                                                    {
                                                        _logger.SignedInfo($"Delete: {processingPayment.Type.Name}");
                                                        operService.DeletePaymentItem(processingPayment, PluginContext.Operations.GetOrderById(order.Id), CredentialsHelper.GetCredentials());
                                                    }
                                                    catch (Exception e)
                                                    {
                                                        _logger.SignedError("Error", e);
                                                    }
                                                }

                                                order = PluginContext.Operations.GetOrderById(order.Id);
                                                // Payments.Sum counts every item, processed or not,
                                                // unlike the ProcessedPaymentsSum used in the sum
                                                // check, so this test can fail even after that check
                                                // passed. Example: ResultSum 1000, no existing
                                                // items, sum 1000: 1000 <= 1000, so the items are
                                                // added.
                                                if (order.Payments.Sum(a => a.Sum) + data.sum + data.discount <= order.ResultSum)
                                                {
                                                    _logger.SignedInfo($"AddExternalPaymentItem {data.sum}");
                                                    TryExecuteOperationWithIOperationServiceFallback(orderId, operService, os => os.AddExternalPaymentItem(
                                                        data.sum,
                                                        false,
                                                        new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(new PaymentData { id = request.id, name = check_result?.PointOfSale?.Name }) },
                                                        null,
                                                        payment_type,
                                                        PluginContext.Operations.GetOrderById(order.Id),
                                                        CredentialsHelper.GetCredentials()
                                                    ));

                                                    if (data.discount > 0)
                                                    {
                                                        TryExecuteOperationWithIOperationServiceFallback(orderId, operService, os => os.AddExternalPaymentItem(
                                                            data.discount,
                                                            false,
                                                            new ExternalPaymentItemAdditionalData { CustomData = JsonConvert.SerializeObject(new PaymentData { id = request.id, name = check_result?.PointOfSale?.Name }) },
                                                            null,
                                                            discount_type,
                                                            PluginContext.Operations.GetOrderById(order.Id),
                                                            CredentialsHelper.GetCredentials()
                                                        ));
                                                    }

                                                    // order still holds the read from before the new
                                                    // items, so this compares the old items plus the new
                                                    // sum and discount with ResultSum. Example:
                                                    // ResultSum 1000, no old items, sum 400: 400 < 1000,
                                                    // so a partial-payment notice is shown.
                                                    if (order.Payments.Sum(a => a.Sum) + data.sum + data.discount < order.ResultSum)
                                                    {
                                                        PluginContext.Operations.AddNotificationMessage($"ObdatecQR: Заказ {order.Number}" + String.Format(" - Внесена частичная оплата {0}", data.sum), "ObdatecQR");
                                                    }
                                                }
                                                else if (order.Payments.Any(x => x.Type.Id == payment_type.Id && x.Sum == data.sum))
                                                {
                                                    // An item of the configured type for exactly this
                                                    // sum is taken as the same payment already added,
                                                    // and nothing is added.
                                                    _logger.SignedInfo($"Skip AddExternalPaymentItem {data.sum}");
                                                    _logger.SignedInfo($"Payments: { JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                                }
                                                else
                                                {
                                                    // The errorCode is set before the throw, so this
                                                    // case's general catch keeps it instead of
                                                    // PAYMENT_ERROR, unless the order's payment was
                                                    // processed externally. Example: ResultSum 1000,
                                                    // items 700, sum 500: there is no 500 item and 300
                                                    // is still open, so the answer is SUM_IS_GREATER
                                                    // with 300 as the maximum.
                                                    if (data.sum > 0)
                                                    {
                                                        if (order.ResultSum - order.Payments.Sum(a => a.Sum) > 0)
                                                        {
                                                            response.data = new { error = "SUM_IS_GREATER", crmId = CrmId };
                                                            response.errorCode = WebSocketErrorCode.SUM_IS_GREATER;
                                                            throw new System.Exception($"The sum received is greater than the order sum. Max available sum - {order.ResultSum - order.Payments.Sum(a => a.Sum)}");
                                                        }
                                                    }

                                                    // Reached when other items already cover the order:
                                                    // nothing is open, so the new payment has nowhere to
                                                    // go.
                                                    response.data = new { error = "ORDER_HAS_ANOTHER_PAYMENTS", crmId = CrmId };
                                                    response.errorCode = WebSocketErrorCode.ORDER_HAS_ANOTHER_PAYMENTS;
                                                    throw new System.Exception("Невозможно добавить оплату в заказу, в заказе уже есть другие оплаты");
                                                }
                                            }

                                            order = PluginContext.Operations.GetOrderById(data.orderId);
                                            // Read before PayOrder so the catch blocks can test
                                            // whether the configured payment was processed
                                            // externally. It is null when the order has no item of
                                            // that type.
                                            var payment = order.Payments.FirstOrDefault(x => x.Type.Id == ZenbeNo.PaymentType.Id);

                                            // PayOrder runs only when the items cover ResultSum. A
                                            // partial payment leaves the order open and still
                                            // answers success below.
                                            if (order.Payments.Sum(a => a.Sum) >= order.ResultSum)
                                            {
                                                _logger.SignedInfo("PayOrder");
                                                try
                                                {
                                                    TryExecuteOperationWithIOperationServiceFallback(orderId, operService, os =>
                                                            os.PayOrder(PluginContext.Operations.GetOrderById(orderId), true, CredentialsHelper.GetCredentials()));
                                                }
                                                catch (EntityAlreadyInUseException)
                                                {
                                                    _logger.SignedError("Заказ заблокирован");
                                                    response.success = false;
                                                    response.description = $"crmId: {CrmId} Заказ заблокирован";
                                                    response.errorCode = WebSocketErrorCode.ORDER_BLOCKED;
                                                    PluginContext.Operations.AddErrorMessage($"ObdatecQR - заказ заблокирован. Необходимо выйти из заказа.", "ObdatecQR");
                                                    break;
                                                }
                                                catch (Resto.Front.Api.Exceptions.PaymentActionFailedException e)
                                                {
                                                    // An externally processed payment sends the
                                                    // exception on through the outer catches. Otherwise
                                                    // the answer is PAYMENT_ERROR, unless an earlier
                                                    // code is set, with the message, details and reason.
                                                    _logger.SignedError("Error", e);
                                                    if (payment != null && payment.IsProcessedExternally)
                                                        throw e;
                                                    response.success = false;
                                                    response.description = $"crmId: {CrmId} {e.Message} {e.Details} {e.Reason}";
                                                    response.errorCode = string.IsNullOrEmpty(response.errorCode) ? WebSocketErrorCode.PAYMENT_ERROR : response.errorCode;
                                                    PluginContext.Operations.AddErrorMessage($"ObdatecQR - ошибка оплаты. {e.Message}", "ObdatecQR");
                                                    break;
                                                }
                                                catch (Exception e)
                                                {
                                                    if (payment.IsProcessedExternally)
                                                        throw e;
                                                    throw new System.Exception(e.Message);
                                                }
                                            }
                                            else
                                            {
                                                _logger.SignedInfo($"Skip PayOrder {order.Number}");
                                            }

                                            order = PluginContext.Operations.GetOrderById(data.orderId);
                                            // success is true whether the order ended up paid or
                                            // only partly paid; status and the open sum tell the
                                            // two apart.
                                            response.success = true;
                                            response.data = new { order = order.Id, status = order.Status.ToString(), sum = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum), crmId = CrmId };
                                        }
                                    }
                                }
                                catch (EntityAlreadyInUseException e)
                                {
                                    _logger.SignedInfo(e.ToString());
                                    _logger.SignedError("Заказ заблокирован");
                                    response.success = false;
                                    response.description = $"crmId: {CrmId} Заказ заблокирован";
                                    response.errorCode = WebSocketErrorCode.ORDER_BLOCKED;
                                    PluginContext.Operations.AddErrorMessage($"ObdatecQR - заказ заблокирован. Необходимо выйти из заказа.", "ObdatecQR");
                                }
                                catch (Resto.Front.Api.Exceptions.PaymentActionFailedException e)
                                {
                                    _logger.SignedError("Error", e);
                                    // TryGetOrderById is used so that a missing order, or absent
                                    // data, gives null instead of a new error. If the configured
                                    // payment was already processed externally, the exception goes
                                    // on to HandleMessageAsync's catch blocks; otherwise it
                                    // becomes PAYMENT_ERROR here.
                                    var order = PluginContext.Operations.TryGetOrderById(data?.orderId ?? Guid.Empty);
                                    var payment = order?.Payments.FirstOrDefault(x => x.Type.Id == ZenbeNo.PaymentType.Id);
                                    if (payment != null && payment.IsProcessedExternally)
                                        throw e;
                                    response.success = false;
                                    response.description = $"crmId: {CrmId} {e.Message} {e.Details}";
                                    response.errorCode = string.IsNullOrEmpty(response.errorCode) ? WebSocketErrorCode.PAYMENT_ERROR : response.errorCode;
                                    PluginContext.Operations.AddErrorMessage($"ObdatecQR - ошибка оплаты. {e.Message}", "ObdatecQR");
                                }
                                catch (Exception e)
                                {
                                    _logger.SignedError("Error", e);
                                    // Same test as above. An error code set before the throw, such
                                    // as SUM_IS_GREATER, is kept.
                                    var order = PluginContext.Operations.TryGetOrderById(data?.orderId ?? Guid.Empty);
                                    var payment = order?.Payments.FirstOrDefault(x => x.Type.Id == ZenbeNo.PaymentType.Id);
                                    if (payment != null && payment.IsProcessedExternally)
                                        throw e;
                                    response.success = false;
                                    response.description = $"crmId: {CrmId} {e.Message}";
                                    response.errorCode = string.IsNullOrEmpty(response.errorCode) ? WebSocketErrorCode.PAYMENT_ERROR : response.errorCode;
                                    PluginContext.Operations.AddErrorMessage($"ObdatecQR - ошибка оплаты. {e.Message}", "ObdatecQR");
                                }
                                finally
                                {
                                    // Runs on every exit from the case, breaks and rethrows
                                    // included, and ends any hold BEGIN_PAYMENT placed on the
                                    // order. With no hold it does nothing.
                                    UnblockOrder(data.orderId);
                                }
                            }
                            break;

                        case Methods.GET_CURRENT_ORDER:
                            {
                                _logger.SignedInfo($"Current screen is {JsonConvert.SerializeObject(ZenbeNo.CurrentScreen, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                _logger.SignedInfo($"Current order data is {JsonConvert.SerializeObject(ObdatecPaymentProcessor.OrderPayInfo)}");

                                var data = ((JToken)request.data).ToObject<PaymentRequest>();
                                Guid orderId = Guid.Empty;

                                response.success = true;

                                // No station, or this terminal's own id, means the local pay
                                // screen is checked. Any other station is asked through
                                // CallExternalOperation, and its JSON answer is passed on as the
                                // order.
                                if (data.station == null || data.station == PluginContext.Operations.GetHostTerminal().Id)
                                {
                                    var screen = ZenbeNo.CurrentScreen as IOrderPayScreen;
                                    if (screen != null)
                                    {
                                        // An order is reported only while a pay screen is open and
                                        // the payment processor is waiting for payment; otherwise
                                        // order is an empty object.
                                        if (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment == true)
                                        {
                                            orderId = screen.Order.Id;
                                            response.data = new { order = OrderConverter.ConvertToOrder(PluginContext.Operations.GetOrderById(orderId)), crmId = CrmId };
                                        }
                                        else
                                        {
                                            response.data = new { order = new object() };
                                        }
                                    }
                                    else
                                    {
                                        response.data = new { order = new object() };
                                    }
                                }
                                else
                                {
                                    var order_string = PluginContext.Operations.CallExternalOperation<string, string>(21090318, ZenbeNo.serviceName, "GetCurrentOrder", JsonConvert.SerializeObject(data), PluginContext.Operations.GetTerminalById(data.station.Value));
                                    response.data = new { order = JsonConvert.DeserializeObject<Order>(order_string), crmId = CrmId };
                                }

                                // With block_order set, BlockOrder gets a throwaway response so it
                                // cannot overwrite the order data. When it acted, because a
                                // station was given or a payment is waiting locally, it returns
                                // false and the case ends without the description. When it did
                                // nothing, the description is set.
                                if (data.block_order && !BlockOrder(request, new WebSocketResponse()))
                                {
                                    break;
                                }

                                response.success = true;
                                response.description = "Успешно";
                            }
                            break;

                        // Completes a payment that is waiting on a pay screen. It sets the paid
                        // sum, then blocks this handler, and with it the whole receive loop, until
                        // the screen clears wait_for_payment, for two minutes at most: the
                        // processor's own limit.
                        case Methods.CLOSE_CURRENT_ORDER:
                            {
                                var data = ((JToken)request.data).ToObject<PaymentRequest>();
                                var orderId = Guid.Empty;
                                if (data.station == null || data.station == PluginContext.Operations.GetHostTerminal().Id)
                                {
                                    var screen = ZenbeNo.CurrentScreen as IOrderPayScreen;
                                    if (screen == null)
                                    {
                                        response.success = false;
                                        response.errorCode = WebSocketErrorCode.ORDER_NOT_FOUND;
                                        response.description = $"crmId: {CrmId} The order does not exist.";
                                        break;
                                    }
                                    orderId = screen.Order.Id;
                                    // The sum is placed in the shared OrderPayInfo, and
                                    // wait_for_payment is then checked every 100 ms. After the
                                    // wait, one more second passes before the order is read.
                                    ObdatecPaymentProcessor.OrderPayInfo.paid = data.sum;
                                    var waitUntil = DateTime.Now.AddMinutes(2);
                                    while (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment && DateTime.Now < waitUntil)
                                    {
                                        Thread.Sleep(100);
                                    }
                                    Thread.Sleep(1000);
                                    var order = PluginContext.Operations.GetOrderById(orderId);
                                    // sumToPay is the open amount cut to whole units, so less than
                                    // one unit left still counts as paid: 0.60 left gives 0 and
                                    // success.
                                    response.data = new PaymentResponse { paidOrderId = order.Id, orderStatus = order.Status.ToString(), sumToPay = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum), crmId = CrmId };
                                    // As for a remote terminal, success means nothing is left to pay.
                                    response.success = Math.Truncate(order.ResultSum - order.ProcessedPaymentsSum) == 0;
                                    response.description = response.success ? "Успешно" : "Оплата не прошла";
                                }
                                else
                                {
                                    // The other terminal runs its own Pay operation with the same
                                    // data. Its JSON reply is parsed as a PaymentResponse and
                                    // passed on, with success when its sumToPay is 0.
                                    _logger.SignedInfo("CallExternalOperation on CLOSE_CURRENT_ORDER");
                                    var result = PluginContext.Operations.CallExternalOperation<string, string>(21090318, ZenbeNo.serviceName, "Pay", JsonConvert.SerializeObject(data), PluginContext.Operations.GetTerminalById(data.station.Value));
                                    _logger.SignedInfo($"CallExternalOperation response: {result}");
                                    var paymentResponce = JsonConvert.DeserializeObject<PaymentResponse>(result);
                                    response.data = paymentResponce;
                                    response.success = paymentResponce.sumToPay == 0;
                                    response.description = response.success ? "Успешно" : "Оплата не прошла";
                                }
                            }
                            break;

                        case Methods.GET_ORDER: // Запрос заказа
                            {
                                _logger.SignedInfo("Try to parse request data");

                                // A missing field gives null, which the checks below treat as
                                // absent.
                                var strTableId = request.data.GetValue("tableId")?.ToString();
                                var strOrderId = request.data.GetValue("orderId")?.ToString();
                                // Known status names map to order statuses. Any other value is
                                // read as New, and without a list only New orders are matched.
                                var statusesString = request.data.GetValue("status")?.ToList()?.Select(
                                    x =>
                                    {
                                        switch (x.ToString())
                                        {
                                            case "new":
                                                return OrderStatus.New;
                                            case "bill":
                                                return OrderStatus.Bill;
                                            case "deleted":
                                                return OrderStatus.Deleted;
                                            case "closed":
                                                return OrderStatus.Closed;
                                            default:
                                                return OrderStatus.New;
                                        };
                                    }
                                ) ?? new[] { OrderStatus.New };

                                _logger.SignedInfo("Checking values");

                                Guid tableId = Guid.Empty;
                                Guid orderView = Guid.Empty;

                                if (string.IsNullOrEmpty(strTableId) && string.IsNullOrEmpty(strOrderId))
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.INVALID_INPUT;
                                    response.description = $"crmId: {CrmId} No orderId or tableId was provided, cannot determine the order";
                                    break;
                                }

                                // A value that is present must parse as a Guid. When the field is
                                // absent, the out value stays Guid.Empty.
                                if (!string.IsNullOrEmpty(strTableId) && !Guid.TryParse(strTableId, out tableId))
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.INVALID_INPUT;
                                    response.description = $"crmId: {CrmId} Некорректный формат tableId={strTableId}. Должен быть Guid";
                                    break;
                                }

                                if (!string.IsNullOrEmpty(strOrderId) && !Guid.TryParse(strOrderId, out orderView))
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.INVALID_INPUT;
                                    response.description = $"crmId: {CrmId} Некорректный формат orderId={strOrderId}. Должен быть Guid";
                                    break;
                                }


                                // With an orderId, the order must exist and, when a tableId is
                                // also given, must sit at that table. A table mismatch is refused
                                // without an error code.
                                if (orderView != Guid.Empty)
                                {
                                    _logger.SignedInfo("Get order by id");
                                    var order = PluginContext.Operations.TryGetOrderById(orderView);
                                    _logger.SignedInfo("Get order by id done");

                                    if (order == null)
                                    {
                                        response.success = false;
                                        response.errorCode = WebSocketErrorCode.ORDER_NOT_FOUND;
                                        response.description = $"crmId: {CrmId} The order with ID={orderView} does not exist.";
                                        break;
                                    }

                                    if (tableId != Guid.Empty && !order.Tables.Any(x => x.Id == tableId))
                                    {
                                        response.success = false;
                                        response.description = $"crmId: {CrmId} Order {orderView} does not match table {tableId}.";
                                        break;
                                    }

                                }

                                // The table must be one that ordersManager knows. This is checked
                                // even when the order was found by id.
                                if (tableId != Guid.Empty && !ordersManager.Tables.Contains(tableId))
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.TABLE_NOT_FOUND;
                                    response.description = $"crmId: {CrmId} The table with ID={tableId} does not exist.";
                                    break;
                                }

                                _logger.SignedInfo("Get orders by tableId");
                                // An order with a reservation is kept only while that reservation
                                // is New.
                                var orders_tmp = ordersManager.GetAllOrdersForTable(tableId).Where(x => x.Reserve == null || x.Reserve.Status == ReserveStatus.New);

                                // By table, orders are filtered by the requested statuses, and an
                                // empty status array matches none. By orderId, the list holds just
                                // that order, whatever its status.
                                var orders = orderView == Guid.Empty
                                    ? orders_tmp.Where(x => statusesString.Contains(x.Status)).ToList()
                                    : new List<IOrder>();

                                if (orderView != Guid.Empty)
                                {
                                    orders.Add(PluginContext.Operations.GetOrderById(orderView));
                                }

                                _logger.SignedInfo("Get orders by tableId done");
                                response.success = true;
                                response.description = $"Успешно";
                                // Delivery orders are dropped from the answer, so the orderId of a
                                // delivery order gives an empty list with success.
                                response.data = new { order = orders.Where(x => !(x is IDeliveryOrder)).Select(x => OrderConverter.ConvertToOrder(x)), crmId = CrmId };
                            }
                            break;

                        case Methods.BEGIN_PAYMENT: // Блокировка
                            {
                                // BlockOrder answers on its own when a station is given or a local
                                // payment is waiting. Only when it returns true does the order
                                // hold below take place.
                                if (!BlockOrder(request, response))
                                {
                                    break;
                                }

                                var strOrderId = request.data.GetValue("orderId").ToString();
                                // timeout is in seconds and defaults to 300; a non-numeric value
                                // throws and ends as INTERNAL_ERROR. The discount is added to the
                                // sum because the sum check compares against the whole open
                                // amount.
                                var strDurationSeconds = request.data.GetValue("timeout")?.ToString() ?? "300";
                                var duration = int.Parse(strDurationSeconds);
                                decimal sum = decimal.Parse(request.data.GetValue("sum")?.ToString() ?? "0");
                                decimal discount = decimal.Parse(request.data.GetValue("discount")?.ToString() ?? "0");
                                sum += discount;

                                if (string.IsNullOrEmpty(strOrderId))
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.INVALID_INPUT;
                                    response.description = $"crmId: {CrmId} Missing required field 'orderId'";
                                    break;
                                }

                                if (!Guid.TryParse(strOrderId, out Guid orderId))
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.INVALID_INPUT;
                                    response.description = $"crmId: {CrmId} Invalid orderId={strOrderId}. Must be Guid";
                                    break;
                                }

                                var order = PluginContext.Operations.TryGetOrderById(orderId);

                                if (order == null)
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.ORDER_NOT_FOUND;
                                    response.description = $"crmId: {CrmId} No such order {orderId}";
                                    break;
                                }

                                // Same snapping as PAY_AND_CLOSE: within one unit of the open
                                // amount, the sum becomes that amount. For example, 499.50 against
                                // 500 open becomes 500.
                                if (Math.Abs(sum - (order.ResultSum - order.ProcessedPaymentsSum)) < 1)
                                {
                                    sum =  order.ResultSum - order.ProcessedPaymentsSum;
                                }

                                if (order.Payments.Any(x => x.Type.Id == ZenbeNo.PaymentType.Id && ((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData != null && JsonConvert.DeserializeObject<PaymentData>(((ExternalPaymentItemAdditionalData)x.AdditionalData)?.CustomData).id == request.id))
                                {
                                    _logger.SignedInfo($"Skip CheckSumForPayment {sum}. It's repeat request");
                                    _logger.SignedInfo($"Payments: { JsonConvert.SerializeObject(order.Payments, new JsonSerializerSettings { ReferenceLoopHandling = ReferenceLoopHandling.Ignore })}");
                                }
                                else if (order.ResultSum - order.ProcessedPaymentsSum != sum)
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.SUM_MISMATCH;
                                    response.description = $"crmId: {CrmId} BEGIN_PAYMENT: Sum {sum} does not match order total {order.ResultSum - order.ProcessedPaymentsSum}";
                                    break;
                                }

                                // An order that is already held refuses a second hold. The read
                                // takes the map lock that is shared with the hold threads.
                                bool held;
                                lock (semaphores)
                                    held = blockedOrdersSessions.ContainsKey(orderId);
                                if (held)
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.ORDER_ALREADY_HOLDED;
                                    response.description = $"crmId: {CrmId} Order is already on hold";
                                    break;
                                }

                                order = PluginContext.Operations.GetOrderById(order.Id);
                                // The comment is changed once through the default operations
                                // before the hold, and the hold changes it again inside its own
                                // session.
                                PluginContext.Operations.ChangeOrderComment("Order editing by ObdatecQR...", order, CredentialsHelper.GetCredentials());
                                order = PluginContext.Operations.GetOrderById(order.Id);

                                // The hold runs on a pool thread and is not awaited, so the answer
                                // goes out at once while the hold lasts up to duration seconds or
                                // until UnblockOrder.
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        BlockOrder(order, duration);
                                        response.success = true;
                                    }
                                    catch (Exception e)
                                    {
                                        response.success = false;
                                        response.errorCode = WebSocketErrorCode.INTERNAL_ERROR;
                                        response.description = $"crmId: {CrmId} {e.Message}";
                                    }
                                });

                                response.success = true;
                                response.description = $"Заказ успешно заблокирован";
                                // blockedUntil is computed here from the local clock, not from the
                                // moment the hold started.
                                response.data = new { order = order.Id, blockedUntil = DateTime.Now.AddSeconds(duration), crmId = CrmId };
                            }
                            break;

                        case Methods.CANCEL_PAYMENT: // Разблокировка
                            {
                                // A payment waiting on the local pay screen is cancelled by flag,
                                // whatever order id was sent, and the case ends there.
                                if (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment)
                                {
                                    ObdatecPaymentProcessor.OrderPayInfo.cancel = true;
                                    response.success = true;
                                    response.description = $"crmId: {CrmId} Заказ успешно разблокирован";
                                    response.data = new { crmId = CrmId };
                                    break;
                                }

                                var strOrderId = request.data.GetValue("orderId").ToString();

                                if (string.IsNullOrEmpty(strOrderId))
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.INVALID_INPUT;
                                    response.description = $"crmId: {CrmId} Missing required field 'orderId'";
                                    break;
                                }

                                if (!Guid.TryParse(strOrderId, out Guid orderId))
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.INVALID_INPUT;
                                    response.description = $"crmId: {CrmId} Invalid orderId={strOrderId}. Must be Guid";
                                    break;
                                }

                                var order = PluginContext.Operations.TryGetOrderById(orderId);

                                if (order == null)
                                {
                                    response.success = false;
                                    response.errorCode = WebSocketErrorCode.ORDER_NOT_FOUND;
                                    response.description = $"crmId: {CrmId} No such order {orderId}";
                                    break;
                                }

                                // An order with no hold counts as success, so repeating a cancel
                                // is harmless.
                                bool held;
                                lock (semaphores)
                                    held = blockedOrdersSessions.ContainsKey(orderId);
                                if (!held)
                                {
                                    response.success = true;
                                    response.description = $"crmId: {CrmId} Заказ уже разблокирован";
                                    break;
                                }

                                // Releases the hold's semaphore so its continuous operation ends,
                                // and removes the order from both maps.
                                UnblockOrder(order.Id);

                                response.success = true;
                                response.description = $"crmId: {CrmId} Заказ успешно разблокирован";
                            }
                            break;

                        case Methods.GET_TABLES:
                            {
                                // Each section is sent with its tables sorted by number,
                                // isDisabled as the opposite of IsActive, and its drawing schema.
                                // TryGetSectionSchema is called again for each schema field. When
                                // it gives null, those fields are null and are left out of the
                                // JSON, because nulls are ignored on serialization. The first
                                // field of data is a new random Guid on every call.
                                response.success = true;
                                var host = PluginContext.Operations.GetHostTerminalsGroup();
                                var sections = PluginContext.Operations.GetTerminalsGroupRestaurantSections(host);
                                response.data = new { obdatecCommonSquareId = Guid.NewGuid(), crmId = CrmId, restaurantSections = sections.Select(x => new
                                {
                                    restaurantSectionId = x.Id,
                                    terminalGroupId = x.TerminalsGroup?.Id,
                                    name = x.Name,

                                    tables = x.Tables.OrderBy(t => t.Number).Select(y => new
                                    {
                                        number = y.Number,
                                        name = y.Name,
                                        isDisabled = !y.IsActive,
                                        tableId = y.Id
                                    }),

                                    scheme = new
                                    {
                                        width = x.TryGetSectionSchema()?.Width,
                                        height = x.TryGetSectionSchema()?.Height,
                                        markElements = x.TryGetSectionSchema()?.MarkElements.Select(y => new
                                        {
                                            text = y.Text,
                                            font = new
                                            {
                                                family = y.Font.FontFamily,
                                                size = y.Font.Size,
                                                style = y.Font.FontStyle,
                                            },
                                            color = new
                                            {
                                                a = y.Color.A,
                                                r = y.Color.R,
                                                g = y.Color.G,
                                                b = y.Color.B,
                                            },
                                            x = y.X,
                                            y = y.Y,
                                            z = y.Z,
                                            angle = y.Angle,
                                            width = y.Width,
                                            height = y.Height,
                                        }),
                                        tableElements = x.TryGetSectionSchema()?.TableElements.Select(y => new
                                        {
                                            tableId = y.Table?.Id,
                                            x = y.X,
                                            y = y.Y,
                                            z = y.Z,
                                            angle = y.Angle,
                                            width = y.Width,
                                            height = y.Height,
                                        }),
                                        ractangleElements = x.TryGetSectionSchema()?.RectangleElements.Select(y => new
                                        {
                                            color = new
                                            {
                                                a = y.Color.A,
                                                r = y.Color.R,
                                                g = y.Color.G,
                                                b = y.Color.B,
                                            },
                                            x = y.X,
                                            y = y.Y,
                                            z = y.Z,
                                            angle = y.Angle,
                                            width = y.Width,
                                            height = y.Height,
                                        }),
                                        ellipseElements = x.TryGetSectionSchema()?.EllipseElements.Select(y => new
                                        {
                                            color = new
                                            {
                                                a = y.Color.A,
                                                r = y.Color.R,
                                                g = y.Color.G,
                                                b = y.Color.B,
                                            },
                                            x = y.X,
                                            y = y.Y,
                                            z = y.Z,
                                            angle = y.Angle,
                                            width = y.Width,
                                            height = y.Height,
                                        }),
                                        version = x.TryGetSectionSchema()?.Version,
                                        IsModified = false,
                                    },
                                })
                                };
                            }
                            break;

                        case Methods.GET_LOG:
                            {
                                // The logs go out through LogSenderProvider, and this answer, with
                                // empty data, only confirms that the call has finished. A failure
                                // there ends as INTERNAL_ERROR.
                                await LogSenderProvider.SendLogFilesByRequest(request);

                                response.success = true;
                                response.data = new { };
                            }
                            break;

                        case Methods.GET_LOG_TEXT:
                            {
                                await LogSenderProvider.SendLogTextByRequest(request);

                                response.success = true;
                                response.data = new { };
                            }
                            break;

                        case Methods.HEALTH_CHECK:
                            {
                                // Reports the plugin file version and the application version
                                // alongside the CRM id.
                                response.success = true;
                                response.data = new {
                                    pluginVersion = ZenbeNo.FileVersion,
                                    version = PluginContext.Integration.GetApplicationVersion(),
                                    crmId = CrmId
                                };
                            }
                            break;
                    }
                }
                catch (OperationCanceledException e)
                {
                    // The response is still sent, with whatever fields were set before the
                    // cancellation.
                    _logger.SignedInfo("Task canceled");
                }
                catch (PaymentActionFailedException e)
                {
                    // Payment failures reach this catch when PAY_AND_CLOSE passed them on because
                    // the payment was processed externally, or when another case raised them.
                    _logger.SignedError("PaymentActionFailedException", e);
                    response.success = false;
                    response.description = $"crmId: {CrmId} {e.Message} {e.Details} {e.Reason}";
                    response.data = "PaymentError";
                    response.errorCode = WebSocketErrorCode.PAYMENT_ERROR;
                    PluginContext.Operations.AddErrorMessage($"ObdatecQR - ошибка оплаты. {e.Message}", "ObdatecQR");
                }
                catch (EntityAlreadyInUseException e)
                {
                    _logger.SignedError("Заказ заблокирован");
                    response.success = false;
                    response.description = $"crmId: {CrmId} Заказ заблокирован";
                    response.errorCode = WebSocketErrorCode.ORDER_BLOCKED;
                    PluginContext.Operations.AddErrorMessage($"ObdatecQR - заказ заблокирован. Необходимо выйти из заказа.", "ObdatecQR");
                }
                catch (ErrorCodeException e)
                {
                    // ErrorCodeException carries its own code, which becomes both errorCode and
                    // data.error.
                    if (request.pluginMethod == Methods.PAY_AND_CLOSE)
                    {
                        PluginContext.Operations.AddErrorMessage($"ObdatecQR: {e.Message}", "ObdatecQR");
                    }
                    _logger.SignedError("Error", e);
                    response.success = false;
                    response.description = $"crmId: {CrmId} {e.Message}";
                    response.errorCode = e.errorCode;
                    response.data = new { error = e.errorCode, crmId = CrmId };
                }
                catch (Exception e)
                {
                    // Any other error becomes INTERNAL_ERROR; for PAY_AND_CLOSE the cashier also
                    // sees the message.
                    if (request.pluginMethod == Methods.PAY_AND_CLOSE)
                    {
                        PluginContext.Operations.AddErrorMessage($"ObdatecQR: {e.Message}", "ObdatecQR");
                    }
                    _logger.SignedError("Error", e);
                    response.success = false;
                    response.description = $"crmId: {CrmId} {e.Message}";
                    response.errorCode = WebSocketErrorCode.INTERNAL_ERROR;
                    response.data = new { error = "INTERNAL_ERROR", crmId = CrmId };
                }
                finally
                {
                    _logger.SignedInfo("Finally HandleMessage");
                    if (sendResponse)
                    {
                        // Null fields are left out of the JSON, so an unset description, errorCode
                        // or data does not appear.
                        var response_string = JsonConvert.SerializeObject(response, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                        _logger.SignedInfo($"Reponse: {response_string}");
                        try
                        {
                            // The response is recorded as the last one before it is sent, under
                            // the callback lock, so a later socket failure can repost it through
                            // SendCallbackIfRequired.
                            WithCallbackSemaphoreLock(() =>
                            {
                                lastSentData = response_string;
                                lastSendTime = DateTime.Now;
                            });
                            // The response is written to the socket only while the socket is Open;
                            // otherwise it stays recorded for the callback. The send is not
                            // awaited, so HandleMessageAsync returns before the bytes are out.
                            if (ws_native.State == WebSocketState.Open)
                            {
                                ws_native.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(response_string)), WebSocketMessageType.Text, true, source.Token).LogExceptions();
                            }
                        }
                        catch (Exception e)
                        {
                            // A failure while recording or starting the send reposts at once. The
                            // lock has already been released by then, so this does not wait on
                            // itself.
                            SendCallbackIfRequired();
                            _logger.SignedError("Error", e);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", e);
            }
        }

        /// <summary>
        /// Returns true only when it took no action. false means it has already filled response,
        /// either with success or with ORDER_NOT_FOUND.
        /// </summary>
        private bool BlockOrder(
            WebSocketRequest request,
            WebSocketResponse response
        )
        {
            var station = request.data?.GetValue("station")?.ToString();
            // No station and no waiting pay screen: nothing is done here, and the caller goes on.
            // A station sent as JSON null reads as an empty string: no station either.
            if (string.IsNullOrEmpty(station))
            {
                if (ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment)
                {
                    ObdatecPaymentProcessor.OrderPayInfo.payment_started = true;
                    response.success = true;
                    response.description = $"Заказ успешно заблокирован";
                    response.data = new { crmId = CrmId };
                    return false;
                }
            }
            else
            {
                // The station must be a Guid, or Guid.Parse throws to the caller's catch. An empty
                // or null reply from the other terminal counts as success, and payment_started is
                // then also set on this terminal's OrderPayInfo.
                var value = PluginContext.Operations.CallExternalOperation<string, string>(21090318, ZenbeNo.serviceName, "BeginPayment", null, PluginContext.Operations.GetTerminalById(Guid.Parse(station)));
                if (string.IsNullOrEmpty(value))
                {
                    ObdatecPaymentProcessor.OrderPayInfo.payment_started = true;
                    response.success = true;
                    response.description = $"Заказ успешно заблокирован";
                    response.data = new { crmId = CrmId };
                }
                else
                {
                    response.success = false;
                    response.errorCode = WebSocketErrorCode.ORDER_NOT_FOUND;
                    response.description = $"crmId: {CrmId} No such order";
                    return false;
                }
                return false;
            }

            return true;
        }


        /// <summary>
        /// Holds an order by keeping a continuous operation open. Inside it, the comment is changed
        /// through that operation's service, the service is stored for PAY_AND_CLOSE, and the
        /// callback waits on a fresh semaphore for up to seconds. Any earlier hold on the order is
        /// ended first. The semaphore starts at zero with a limit of one, so WaitOne blocks until
        /// UnblockOrder releases it or the time runs out.
        /// </summary>
        private void BlockOrder(IOrder order, int seconds)
        {
            UnblockOrder(order.Id);
            var sm = new System.Threading.Semaphore(0, 1);
            lock (semaphores)
                semaphores.Add(order.Id, sm);
            PluginContext.Operations.ExecuteContinuousOperation(os =>
            {
                os.ChangeOrderComment("Order editing by Obdatec...", order, CredentialsHelper.GetCredentials());
                lock (semaphores)
                    if (!blockedOrdersSessions.ContainsKey(order.Id))
                    {
                        blockedOrdersSessions.Add(order.Id, os);
                    }
                    else
                    {
                        blockedOrdersSessions[order.Id] = os;
                    }

                sm.WaitOne(TimeSpan.FromSeconds(seconds));

                // After a timeout the entry is still present and is cleaned up here. After
                // UnblockOrder it is already gone, and a newer hold's entry is left alone, so
                // nothing is disposed twice.
                lock (semaphores)
                    if (semaphores.TryGetValue(order.Id, out System.Threading.Semaphore blockSemaphore) && blockSemaphore == sm)
                    {
                        blockSemaphore?.Dispose();
                        semaphores.Remove(order.Id);
                        blockedOrdersSessions.Remove(order.Id);
                    }
            });
        }

        /// <summary>
        /// Wakes the waiting hold by releasing its semaphore, then disposes it and drops both map
        /// entries, all under the map lock. An order without a hold is left alone. A failed
        /// Release, such as one on a semaphore already at its limit, is logged, and the cleanup
        /// still runs.
        /// </summary>
        private void UnblockOrder(Guid id)
        {
            lock (semaphores)
                if (semaphores.TryGetValue(id, out System.Threading.Semaphore sm))
                {
                    try
                    {
                        sm?.Release();
                    }
                    catch (Exception e)
                    {
                        _logger.SignedError("Error", e);
                    }
                    finally
                    {
                        sm?.Dispose();
                        semaphores.Remove(id);
                        blockedOrdersSessions.Remove(id);
                    }
                }
        }

        /// <summary>
        /// Reposts the last response over HTTP when it was recorded no more than Settings.timeout
        /// seconds ago. Example: timeout 30 and a response recorded 20 seconds before the failure:
        /// 20 &lt;= 30, so it is posted and lastSendTime becomes MinValue, so a second failure
        /// posts nothing. lastSendTime is reset even when the post failed, because SendCallback
        /// swallows its own errors. Every caller in this class starts it without awaiting it.
        /// </summary>
        public async Task SendCallbackIfRequired()
        {
            await WithCallbackSemaphoreLockAsync(async () =>
            {
                if ((DateTime.Now - lastSendTime).TotalSeconds <= Resto.Front.Api.ZenbeNo.Properties.Settings.Default.timeout)
                {
                    await SendCallback(lastSentData);
                    lastSendTime = DateTime.MinValue;
                }
            });
        }

        /// <summary>
        /// Posts the JSON text to the plugin callback path on the settings server, with the same
        /// bearer token as the socket and a new HttpClient for each call. A non-success status
        /// throws from EnsureSuccessStatusCode into the catch. Any failure is logged and gives
        /// null, and SendCallbackIfRequired does not read the result.
        /// </summary>
        private async Task<string> SendCallback(string request)
        {
            try
            {
                using (HttpClient client = new HttpClient())
                {
                    _logger.SignedInfo($"SendCallback\r\n{request}");
                    var stringContent = new StringContent(request, Encoding.UTF8, "application/json");
                    client.DefaultRequestHeaders.Add("Authorization", "Bearer " + serviceToken);
                    var responseString = await client.PostAsync(LogSender.Helpers.UrlHelper.CombineUrl(settingsManager.Server, "api/operation/plugin/callback"), stringContent);
                    responseString.EnsureSuccessStatusCode();
                    var tmp = responseString.Content;
                    _logger.SignedInfo($"Successfull");
                    return JsonConvert.SerializeObject(tmp);
                }
            }
            catch (Exception e)
            {
                _logger.SignedError("Callback failed", e);
            }

            return null;
        }

        /// <summary>
        /// Waits synchronously for the one slot, which blocks the calling thread and not just the
        /// task. It then awaits the action and releases the slot in finally, even when the action
        /// throws.
        /// </summary>
        private async Task WithCallbackSemaphoreLockAsync(Func<Task> action)
        {
            try
            {
                callbackSemaphore.Wait();
                await action();
            }
            finally
            {
                callbackSemaphore.Release();
            }
        }

        /// <summary>
        /// Same lock for synchronous actions: wait for the one slot, run the action, and release in
        /// finally.
        /// </summary>
        private void WithCallbackSemaphoreLock(Action action)
        {
            try
            {
                callbackSemaphore.Wait();
                action();
            }
            finally
            {
                callbackSemaphore.Release();
            }
        }


        /// <summary>
        /// Returns the held order's session stored by BlockOrder when there is one, otherwise
        /// PluginContext.Operations, so payment steps go through the session that holds the order.
        /// </summary>
        private IOperationService GetOperationServiceFromSessionsOrDefault(Guid orderId)
        {
            lock (semaphores)
                if (blockedOrdersSessions.TryGetValue(orderId, out IOperationService res) && (res != null))
                    return res;
            return PluginContext.Operations;
        }

        /// <summary>
        /// Runs the action through the given service. If that throws a RemotingException, it logs a
        /// warning and runs the action once more through PluginContext.Operations. Other
        /// exceptions, and any exception from the second try, go to the caller.
        /// </summary>
        private T TryExecuteOperationWithIOperationServiceFallback<T>(Guid orderId, IOperationService operationService, Func<IOperationService, T> action)
        {
            try
            {
                return action(operationService);
            }
            catch (System.Runtime.Remoting.RemotingException e)
            {
                _logger.SignedWarn($"Remoting error for order: {orderId}", e);
                return action(PluginContext.Operations);
            }
        }

        /// <summary>
        /// Same retry rule for actions that return no result.
        /// </summary>
        private void TryExecuteOperationWithIOperationServiceFallback(Guid orderId, IOperationService operationService, Action<IOperationService> action)
        {
            try
            {
                action(operationService);
            }
            catch (System.Runtime.Remoting.RemotingException e)
            {
                _logger.SignedWarn($"Remoting error for order: {orderId}", e);
                action(PluginContext.Operations);
            }
        }

        /// <summary>
        /// Sends a normal close and blocks on the task for at most 500 ms. Errors, the timeout and
        /// a socket that was never created are logged, not thrown.
        /// </summary>
        private void Close()
        {
            try
            {
                using (var tokenSource = new CancellationTokenSource(TimeSpan.FromMilliseconds(500)))
                {
                    ws_native.CloseAsync(WebSocketCloseStatus.NormalClosure, "", tokenSource.Token).LogExceptions().GetAwaiter().GetResult();
                }
            }
            catch (Exception e)
            {
                _logger.SignedError("Error on close socket", e);
            }
        }
    }
}
