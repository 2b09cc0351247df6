/*
 * Tracks orders registered through AddOrder, turns each host change of a tracked order into a
 * snapshot, and queues it; a periodic worker drains the queue and sends each snapshot to the
 * payment service. The event handler, AddOrder and the worker share two things: the tracked-order
 * map, which holds id and last status under one lock, and the snapshot queue. On a non-main
 * terminal the constructor returns before subscribing or creating the worker, so this class sends
 * nothing there. Dispose sets the flag first, then stops the worker and the subscription, and only
 * then releases the queue and client they use.
 */
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Orders.OrderChangeNotification;
using Resto.Front.Api.ZenbeNo.Orders.OrderChangeNotification.Models;
using Resto.Front.Api.ZenbeNo.Queue;
using Resto.Front.Api.ZenbeNo.Setting;
using System;
using System.Collections.Generic;
using System.Reactive.Linq;

namespace Resto.Front.Api.ZenbeNo.Orders
{
    public class OrderChangeNotificationManager : IDisposable
    {
        /// <summary>
        /// Interval in milliseconds handed to the worker that drains the queue, so at most one pass
        /// starts per tick.
        /// </summary>
        private const int SEND_INTERVAL_MS = 1000;

        private static readonly PluginLogger _logger = new PluginLogger(nameof(OrderChangeNotificationManager));

        private readonly OrderChangeNotificationClient client;

        /// <summary>
        /// Holds only the OrderChanged subscription on the main terminal and is empty otherwise;
        /// Dispose pops and disposes it.
        /// </summary>
        private readonly Stack<IDisposable> subscriptions = new Stack<IDisposable>();

        private readonly OrderSnapshotQueueManager notifications = new OrderSnapshotQueueManager();

        /// <summary>
        /// An entry means the order is under observation, and its value is the last status seen,
        /// which is used to detect status changes; always accessed under trackedOrdersSync.
        /// </summary>
        private readonly Dictionary<Guid, string> trackedOrders = new Dictionary<Guid, string>();

        private readonly object trackedOrdersSync = new object();

        private readonly PendingPrepayManager pendingPrepayManager;

        /// <summary>
        /// Stays null on a non-main terminal, which is why Dispose uses a null-conditional call.
        /// </summary>
        private readonly PeriodicWorker notificationsWorker;

        /// <summary>
        /// Volatile so the worker thread and AddOrder see the value set by Dispose without taking a
        /// lock.
        /// </summary>
        private volatile bool disposed;

        public OrderChangeNotificationManager(IPaymentServiceAddressProvider serviceAddressProvider,
                                              PendingPrepayManager pendingPrepayManager)
        {
            client = new OrderChangeNotificationClient(serviceAddressProvider);

            this.pendingPrepayManager = pendingPrepayManager;

            if (!PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal)
            {
                _logger.Info("Order change notification is disabled on non-main terminal");
                return;
            }

            subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(OrderChanged));
            notificationsWorker = new PeriodicWorker(ProcessPendingNotifications, SEND_INTERVAL_MS, false, true);
        }

        /// <summary>
        /// Ignores untracked orders. A snapshot whose status is unchanged is queued as replaceable,
        /// while a status change is queued as non-replaceable, so status transitions are not lost.
        /// Failures are logged rather than rethrown.
        /// </summary>
        private void OrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                var order = args.Entity;
                if (order == null)
                {
                    return;
                }

                if (!IsTracked(order.Id))
                {
                    return;
                }

                var orderSnapshot = OrderConverter.ConvertToOrder(order, null, pendingPrepayManager);
                // Example: tracked as "New", an edit still "New" gives false (replaceable); a
                // change to "Closed" gives true (kept).
                var isStatusChanged = UpdateTrackedStatus(order.Id, orderSnapshot.status);

                EnqueueNotification(order.Id, orderSnapshot, !isStatusChanged);
                _logger.InfoOrder($"Order change enqueued. Status: {orderSnapshot.status}, status changed: {isStatusChanged}",
                                  order.Id);

                // The final snapshot is queued before tracking stops, so a removal still produces
                // a last notification. StopTracking returns false if the entry is already gone, so
                // the message is logged at most once per entry.
                if (args.EventType == EntityEventType.Removed && StopTracking(order.Id))
                {
                    _logger.InfoOrder($"Order is no longer under observation", order.Id);
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while processing order change", e);
            }
        }

        private bool IsTracked(Guid orderId)
        {
            lock (trackedOrdersSync)
            {
                return trackedOrders.ContainsKey(orderId);
            }
        }

        /// <summary>
        /// A missing entry leaves prevStatus null, so the first status counts as a change. The
        /// comparison is ordinal and case-sensitive: "closed" and "Closed" count as different.
        /// </summary>
        private bool UpdateTrackedStatus(Guid orderId, string status)
        {
            lock (trackedOrdersSync)
            {
                trackedOrders.TryGetValue(orderId, out var prevStatus);
                trackedOrders[orderId] = status;

                return !string.Equals(prevStatus, status, StringComparison.Ordinal);
            }
        }

        private bool StopTracking(Guid orderId)
        {
            lock (trackedOrdersSync)
            {
                return trackedOrders.Remove(orderId);
            }
        }

        /// <summary>
        /// Returns Guid.Empty when the queue throws; the callers here ignore the returned value.
        /// </summary>
        private Guid EnqueueNotification(Guid orderId, Order snapshot, bool isReplaceable)
        {
            try
            {
                return notifications.EnqueueNotification(orderId, snapshot, isReplaceable);
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error while enqueuing order change notification", orderId, e);
                return Guid.Empty;
            }
        }

        /// <summary>
        /// The count is read before the loop, so items re-queued during this pass wait for the next
        /// tick instead of being retried at once in the same pass.
        /// </summary>
        private void ProcessPendingNotifications()
        {
            if (disposed)
            {
                return;
            }

            try
            {
                var notificationsCount = notifications.Count;

                for (var i = 0; i < notificationsCount; i++)
                {
                    // Stops early if the queue holds fewer items than were counted.
                    if (!notifications.TryDequeueNotification(out var orderId, out var notification))
                    {
                        break;
                    }

                    // Each item has already left the queue when it is sent. SendNotification logs
                    // its own failures and does not throw; a failed item is queued again unless a
                    // newer snapshot replaces it.
                    if (!SendNotification(orderId, notification) && CanRetryNotification(orderId, notification))
                    {
                        EnqueueNotification(orderId, notification.Data, notification.IsReplaceable);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.Error("Error while sending order change notifications", e);
            }
        }

        /// <summary>
        /// A non-replaceable item is always retried. A replaceable one is retried only when the
        /// queue reports no other item for that order, because a newer snapshot makes it obsolete.
        /// </summary>
        private bool CanRetryNotification(Guid orderId, QueueItem<Order> notification)
        {
            return !notification.IsReplaceable || notifications.GetCount(orderId) == 0;
        }

        /// <summary>
        /// Returns true only when the client reports success; a false result and an exception both
        /// map to false.
        /// </summary>
        private bool SendNotification(Guid orderId, QueueItem<Order> notification)
        {
            try
            {
                var request = new OrderChangeNotificationRequest { order = notification.Data };

                if (!client.SendOrderChange(request))
                {
                    _logger.WarnOrder($"Order change notification was not sent", orderId);
                    return false;
                }

                _logger.InfoOrder($"Order change notification sent. Status: {notification.Data?.status}", orderId);
                return true;
            }
            catch (Exception e)
            {
                _logger.ErrorOrder($"Error while sending order change notification", orderId, e);
                return false;
            }
        }

        /// <summary>
        /// Registers an order and queues its first snapshot as non-replaceable, so it is retried
        /// until sent. A null snapshot or a repeat registration is logged and ignored. A malformed
        /// id makes Guid.Parse throw, and the error is logged with orderId still Guid.Empty.
        /// </summary>
        public void AddOrder(Order orderSnapshot)
        {
            if (disposed)
            {
                _logger.Warn("Can not take order under observation: manager already disposed");
                return;
            }
            var orderId = Guid.Empty;
            try
            {
                if(orderSnapshot == null)
                {
                    _logger.Warn("Can not take order under observation: ordersnapshot is null");
                    return;
                }
                orderId = Guid.Parse(orderSnapshot.id);
                lock (trackedOrdersSync)
                {
                    if (trackedOrders.ContainsKey(orderId))
                    {
                        _logger.InfoOrder($"Order is already under observation", orderId);
                        return;
                    }
                    // Inserted under the same lock as the check, so two concurrent calls for one
                    // id cannot both register it.
                    trackedOrders[orderId] = orderSnapshot.status;
                }

                EnqueueNotification(orderId, orderSnapshot, false);
                _logger.InfoOrder("Order is under observation. Status: " + orderSnapshot.status, orderId);
            }
            catch (Exception e)
            {
                _logger.ErrorOrder("Error while taking order under observation", orderId, e);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock; callers can enumerate it freely, but it will not
        /// reflect later changes.
        /// </summary>
        public IReadOnlyDictionary<Guid, string> TrackedOrders
        {
            get
            {
                lock (trackedOrdersSync)
                {
                    return new Dictionary<Guid, string>(trackedOrders);
                }
            }
        }


        /// <summary>
        /// Ticks and AddOrder calls that start after the flag is set return early.
        /// </summary>
        public void Dispose()
        {
            disposed = true;

            notificationsWorker?.Dispose();
            while (subscriptions.Count > 0) subscriptions.Pop().Dispose();

            lock (trackedOrdersSync)
            {
                trackedOrders.Clear();
            }

            notifications.Dispose();

            client?.Dispose();
        }
    }
}
