/*
 * Queues Order snapshots keyed by order id on top of ProcessingQueueManager, whose base is built
 * with null and 0. EnqueueNotification passes the isReplaceable flag through to the base queue.
 * TryDequeueNotification returns false only when DequeueNext yields nothing.
 */
using System;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Queue;

namespace Resto.Front.Api.ZenbeNo.Orders.OrderChangeNotification
{
    public class OrderSnapshotQueueManager : ProcessingQueueManager<Guid, Order>
    {
        public OrderSnapshotQueueManager()
            : base(null, 0)
        {
        }

        /// <summary>
        /// Поставить уведомление по заказу в очередь.
        /// </summary>
        public Guid EnqueueNotification(Guid orderId, Order snapshot, bool isReplaceable = false)
        {
            return Enqueue(orderId, snapshot, isReplaceable);
        }

        /// <summary>
        /// Забрать из очереди следующее уведомление по заказу.
        /// </summary>
        public bool TryDequeueNotification(out Guid orderId, out QueueItem<Order> notification)
        {
            orderId = Guid.Empty;
            notification = DequeueNext();

            if (notification == null)
                return false;

            // The id comes from the snapshot, not from the queue key. A null or non-GUID id leaves
            // orderId as Guid.Empty, and the method still returns true.
            Guid.TryParse(notification.Data?.id, out orderId);

            return true;
        }
    }
}
