/*
 * Keeps a cache, on the main terminal only, of which open order ids sit at which table, so callers
 * can fetch a table's orders quickly. Order change notifications become OrderAction items on a
 * blocking queue, and one background task drains it and edits the cache. Session opening rebuilds
 * the cache from open orders and session closing empties it. Init must run before lookups return
 * anything; Dispose stops the consumer and drops subscriptions in reverse order.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;

namespace Resto.Front.Api.ZenbeNo.Orders
{
    public class OrdersTablesManager : IDisposable
    {
        private static readonly PluginLogger _logger = new PluginLogger("OrdersManager");

        /// <summary>
        /// Created by Init; cancelling its token ends the consumer's blocking wait on the queue and
        /// so ends the task.
        /// </summary>
        private CancellationTokenSource cts;

        /// <summary>
        /// Map keys are table ids. The map and its lists are read and changed only under a lock on
        /// the map: the consumer task, session opening and closing, and lookups run on other threads.
        /// </summary>
        private ConcurrentDictionary<Guid, List<Guid>> tableOrders =
            new ConcurrentDictionary<Guid, List<Guid>>();

        /// <summary>
        /// Read once in the constructor; when false, Init does nothing, so the cache stays empty
        /// and every table lookup returns an empty list.
        /// </summary>
        private readonly bool isMainTerminal;

        /// <summary>
        /// Notification threads only add here; the single consumer task takes actions out in
        /// arrival order.
        /// </summary>
        private BlockingCollection<OrderAction> ordersActions =
            new BlockingCollection<OrderAction>();

        private readonly Stack<IDisposable> subscriptions =
            new Stack<IDisposable>();

        private List<Guid> tables = new List<Guid>();

        public IReadOnlyList<Guid> Tables => this.tables;

        public OrdersTablesManager()
        {
            isMainTerminal = PluginContext.Operations.GetHostTerminalSettings().IsMainTerminal;
            Init();
        }

        /// <summary>
        /// Tables are loaded before the first fill because InitTablesOrders filters by them;
        /// subscribing before the fill lets changes made meanwhile wait in the queue, and the
        /// consumer starts last to work through them.
        /// </summary>
        public void Init()
        {
            if (!isMainTerminal)
            {
                return;
            }

            cts = new CancellationTokenSource();

            tables = PluginContext.Operations.GetRestaurantSections().SelectMany(s => s.Tables).Select(t => t.Id)
                .ToList();
            subscriptions.Push(PluginContext.Notifications.OrderChanged.Subscribe(
                                   c =>
                                   {
                                       OrderChanged(c);
                                   }));
            subscriptions.Push(PluginContext.Notifications.CafeSessionClosing.Subscribe(_ => ClearTableOrders()));
            subscriptions.Push(PluginContext.Notifications.CafeSessionOpening.Subscribe(_ => InitTablesOrders()));

            InitTablesOrders();

            Task.Run(() => HandleOrderActionsProcess(cts.Token), cts.Token);
        }

        private void InitTablesOrders()
        {
            _logger.SignedInfo("Fill orders cache", "InitTablesOrders");
            lock (tableOrders)
            {
                // Groups open orders but deliveries and orders without a table by their first table, and
                // skips groups whose table is not known.
                var ordersByTables = PluginContext.Operations.GetOrders(false, true).Where(x => !(x is IDeliveryOrder) && x.Tables.Any()).ToList()
                    .GroupBy(x => x.Tables.First().Id).Where(g => tables.Contains(g.Key));
                foreach (var orders in ordersByTables)
                {
                    // Overwrites the list of each table that has orders, so a rebuild replaces
                    // stale ids; tables without open orders keep their old list until
                    // ClearTableOrders runs. Example: orders A and B whose first table is T give
                    // tableOrders[T] = [A, B].
                    tableOrders[orders.Key] = new List<Guid>(orders.Select(o => o.Id));
                }
            }
        }

        private void AddOrderAction(OrderAction orderAction)
        {
            if (orderAction == null)
            {
                throw new ArgumentNullException(nameof(orderAction));
            }

            ordersActions.TryAdd(orderAction);
        }

        /// <summary>
        /// Each action is handled entirely under the map lock so lookups never see a half-edited
        /// list; an exception is logged and the loop moves on to the next action.
        /// </summary>
        private void HandleOrderActionsProcess(CancellationToken token)
        {
            foreach (var orderAction in ordersActions.GetConsumingEnumerable(token))
            {
                lock (tableOrders)
                {
                    try
                    {
                        if (orderAction.IsDeleted)
                        {
                            _logger.SignedInfo($"Handle delete of order: {orderAction.OrderId}", "HandleOrderActionsProcess");
                            // A deleted order is taken off every table that listed it; the tables'
                            // other order ids stay.
                            foreach (var orders in tableOrders.Where(x => x.Value.Contains(orderAction.OrderId)))
                            {
                                orders.Value.Remove(orderAction.OrderId);
                            }

                            continue;
                        }

                        // Skips the action when the order is already listed under the table id
                        // taken at the event, which avoids reading the order again for repeated
                        // changes.
                        if (tableOrders.Any(a =>
                                                    a.Key == orderAction.TableId && a.Value.Contains(orderAction.OrderId)))
                        {
                            continue;
                        }

                        // A null result means the order no longer exists, so it is taken off every
                        // table just like a deletion.
                        var order = PluginContext.Operations.TryGetOrderById(orderAction.OrderId);
                        if (order == null)
                        {
                            foreach (var orders in tableOrders.Where(x => x.Value.Contains(orderAction.OrderId)))
                            {
                                orders.Value.Remove(orderAction.OrderId);
                            }
                            continue;
                        }

                        var table = order.Tables[0].Id;
                        _logger.SignedInfo($"Add order {order.Id} to table {table}", "HandleOrderActionsProcess");
                        foreach (var old in tableOrders.Where(x => x.Value.Contains(order.Id)))
                        {
                            // Takes the order off any cached table it no longer sits at; lists
                            // keyed by Guid.Empty are left alone. Example: an order moved from T1
                            // to T2 is removed from T1 here and added to T2 below.
                            if (old.Key != Guid.Empty && order.Tables.ToList().Exists(a => a.Id == old.Key) == false)
                            {
                                _logger.SignedInfo($"Delete order {order.Id} from table {old.Key}",
                                                   "HandleOrderActionsProcess");
                                tableOrders[old.Key].Remove(order.Id);
                            }
                        }

                        // Appends to an existing list or starts one, even for a table outside the
                        // Tables list.
                        if (tableOrders.TryGetValue(order.Tables[0].Id, out List<Guid> currentList))
                        {
                            currentList.Add(order.Id);
                        }
                        else
                        {
                            tableOrders[order.Tables[0].Id] = new List<Guid>
                            {
                                order.Id
                            };
                        }
                    }
                    catch (Exception e)
                    {
                        _logger.SignedError("Error", e, "HandleOrderActionsProcess");
                    }
                }
            }
        }

        private void ClearTableOrders()
        {
            _logger.SignedInfo("Clear orders cache", "ClearTableOrders");
            lock (tableOrders)
            {
                tableOrders.Clear();
            }
        }

        /// <summary>
        /// Runs on the notification thread and only enqueues, so it never takes the map lock.
        /// Delivery orders are ignored, as in the cache fill; an exception is logged with the order
        /// and the event is dropped.
        /// </summary>
        private void OrderChanged(EntityChangedEventArgs<IOrder> args)
        {
            try
            {
                if (args.Entity is IDeliveryOrder)
                {
                    return;
                }

                AddOrderAction(new OrderAction
                {
                    OrderId = args.Entity.Id,
                    TableId = args.Entity.Tables[0].Id,
                    IsDeleted = args.EventType == EntityEventType.Removed
                });
            }
            catch (Exception e)
            {
                _logger.SignedError("Error", args.Entity, e, "OrderChanged");
            }
        }

        /// <summary>
        /// Copies the ids under the lock and resolves them to live orders outside it, so slow
        /// lookups do not hold up the consumer.
        /// </summary>
        public List<IOrder> GetAllOrdersForTable(Guid tableId)
        {
            List<Guid> ordersIds;
            lock (tableOrders)
            {
                ordersIds = tableOrders.TryGetValue(tableId, out List<Guid> cached) ? cached.ToList() : null;
            }

            if (ordersIds != null)
            {
                _logger.SignedInfo($"Orders ids on table {tableId}: {string.Join(",", ordersIds)}", "GetAllOrdersForTable");
                // Distinct drops ids listed twice and vanished orders are skipped, so the result
                // can be shorter than the cached list.
                var iikoOrders = ordersIds
                    .Distinct()
                    .Select(orderId => (orderId, order: PluginContext.Operations.TryGetOrderById(orderId)))
                    .Where(o => o.order != null).Select(a => a.order)
                    .ToList();
                _logger.SignedInfo($"Found {iikoOrders.Count} iiko orders on table {tableId}",
                                   "GetAllOrdersForTable");

                return iikoOrders;
            }

            return new List<IOrder>();
        }

        public void Dispose()
        {
            // cts is null when Init returned early on a non-main terminal, hence the null checks.
            cts?.Cancel();
            cts?.Dispose();
            while (subscriptions.Count > 0)
            {
                subscriptions.Pop().Dispose();
            }
        }
    }
}
