using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.WebSocket;

namespace Resto.Front.Api.ZenbeNo.Orders
{
    /// <summary>
    /// Holds orders for the plugin: each hold is a continuous operation that keeps the order's
    /// session open until UnblockOrder, Dispose or its deadline. Edits of a held order run through
    /// that session, so they are not refused because of the plugin's own hold.
    /// </summary>
    public class OrdersSessionsManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger(nameof(OrdersSessionsManager));

        private class OrderHold
        {
            public readonly ManualResetEventSlim Released = new ManualResetEventSlim(false);
            public readonly ManualResetEventSlim Ended = new ManualResetEventSlim(false);
            public DateTime Deadline;
            public IOperationService Session;
        }

        /// <summary>
        /// One hold per order id; guarded by a lock on itself, deadlines included.
        /// </summary>
        private readonly Dictionary<Guid, OrderHold> holds = new Dictionary<Guid, OrderHold>();

        /// <summary>
        /// Session of the order's live hold, or null when the plugin does not hold it.
        /// </summary>
        public IOperationService GetOrderSession(Guid orderId)
        {
            lock (holds)
                return holds.TryGetValue(orderId, out var hold) ? hold.Session : null;
        }

        public bool IsOrderBlocked(Guid orderId)
        {
            lock (holds)
                return holds.ContainsKey(orderId);
        }

        /// <summary>
        /// Blocks the calling thread for the whole hold. Any earlier hold on the order is released
        /// first. EntityAlreadyInUseException is thrown when another session holds the order.
        /// </summary>
        public void BlockOrder(IOrder order, int seconds)
        {
            UnblockOrder(order.Id);
            var hold = new OrderHold { Deadline = DateTime.Now.AddSeconds(seconds) };
            lock (holds)
                holds[order.Id] = hold;
            try
            {
                PluginContext.Operations.ExecuteContinuousOperation(os =>
                {
                    // One edit takes the order's lock; the comment is set to its own value, so the
                    // one given by CREATE_ORDER stays.
                    var current = os.GetOrderById(order.Id);
                    os.ChangeOrderComment(current.Comment, current, CredentialsHelper.GetCredentials());
                    lock (holds)
                        hold.Session = os;
                    _logger.InfoOrder($"Order blocked for {seconds} s", order);

                    // The session stays open until released or past the deadline, which
                    // RefreshOrderBlock may move.
                    while (true)
                    {
                        TimeSpan left;
                        lock (holds)
                            left = hold.Deadline - DateTime.Now;
                        if (left <= TimeSpan.Zero || hold.Released.Wait(left))
                            break;
                    }
                });
            }
            finally
            {
                // A newer hold on the same order is left in place.
                lock (holds)
                    if (holds.TryGetValue(order.Id, out var registered) && registered == hold)
                        holds.Remove(order.Id);
                hold.Ended.Set();
                _logger.InfoOrder("Order block ended", order);
            }
        }

        /// <summary>
        /// Moves a live hold's deadline to now + seconds. Without a hold, starts one in the
        /// background and returns once its session exists; false when no hold could be taken.
        /// EntityAlreadyInUseException is thrown, so callers report the order as blocked.
        /// </summary>
        public bool RefreshOrderBlock(Guid orderId, int seconds)
        {
            lock (holds)
            {
                if (holds.TryGetValue(orderId, out var hold))
                {
                    hold.Deadline = DateTime.Now.AddSeconds(seconds);
                    return true;
                }
            }

            var order = PluginContext.Operations.TryGetOrderById(orderId);
            if (order == null)
                return false;

            var blocking = Task.Run(() => BlockOrder(order, seconds));
            try
            {
                while (GetOrderSession(orderId) == null)
                {
                    if (blocking.IsCompleted)
                    {
                        blocking.GetAwaiter().GetResult();
                        return false;
                    }
                    Thread.Sleep(10);
                }
                return true;
            }
            catch (Exception e) when (!(e is EntityAlreadyInUseException))
            {
                _logger.ErrorOrder("Error while blocking order", orderId, e);
                return false;
            }
        }

        /// <summary>
        /// Wakes the holding operation and waits (5 s at most) until its session has ended, so the
        /// order can be held or edited again at once. Unknown ids are ignored.
        /// </summary>
        public void UnblockOrder(Guid orderId)
        {
            OrderHold hold;
            lock (holds)
            {
                if (!holds.TryGetValue(orderId, out hold))
                    return;
                holds.Remove(orderId);
            }
            hold.Released.Set();
            hold.Ended.Wait(TimeSpan.FromSeconds(5));
        }

        /// <summary>
        /// Returns true only when the caller should go on with its own hold or lookup. Returns
        /// false with the answer in result when the request was answered here: by marking the
        /// waiting pay screen as started, or by asking the given station.
        /// </summary>
        public bool BlockOrderByRequest(WebSocketRequest request, string crmId, out CommandHandleResult result)
        {
            result = null;
            var station = request.data?.GetValue("station")?.ToString();
            // A station sent as JSON null reads as an empty string: no station either.
            if (string.IsNullOrEmpty(station))
            {
                // No station and no waiting pay screen: the caller goes on.
                if (!ObdatecPaymentProcessor.OrderPayInfo.wait_for_payment)
                    return true;
                ObdatecPaymentProcessor.OrderPayInfo.payment_started = true;
                result = new CommandHandleResult { success = true, description = "Заказ успешно заблокирован", data = new { crmId } };
                return false;
            }

            var value = PluginContext.Operations.CallExternalOperation<string, string>(ZenbeNo.MODULE_ID, ZenbeNo.ServiceName, "BeginPayment", null,
                PluginContext.Operations.GetTerminalById(Guid.Parse(station)));
            // The station answers an empty string when it has started the payment; any other text
            // is taken as "no such order".
            if (string.IsNullOrEmpty(value))
            {
                ObdatecPaymentProcessor.OrderPayInfo.payment_started = true;
                result = new CommandHandleResult { success = true, description = "Заказ успешно заблокирован", data = new { crmId } };
            }
            else
            {
                result = new CommandHandleResult { success = false, errorCode = ErrorCode.ORDER_NOT_FOUND, description = $"crmId: {crmId} No such order" };
            }
            return false;
        }

        /// <summary>
        /// Releases every hold; each operation then ends and cleans up its own entry.
        /// </summary>
        public void Dispose()
        {
            List<OrderHold> all;
            lock (holds)
            {
                all = holds.Values.ToList();
                holds.Clear();
            }
            foreach (var hold in all)
                hold.Released.Set();
        }
    }
}
