/*
 * Tracks orders awaiting prepayment in a concurrent dictionary. A PeriodicWorker running
 * ProcessPendingOrders every 1000 ms deletes each order whose deadline has passed, or cancels it
 * if it is a delivery. Schedule adds or restarts a wait and Cancel ends it. A failed deletion is
 * retried at least five seconds later, and after five failed tries the entry is dropped with a
 * cashier notification. An entry also goes when the order turns out missing, closed, deleted or
 * paid. Dispose stops the worker and clears every entry, and later Schedule calls are refused.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;

namespace Resto.Front.Api.ZenbeNo.Orders
{
    /// <summary>
    /// Следит за заказами, ожидающими предоплату, и удаляет заказ,
    /// если по нему не поступила предоплата в течение заданного времени.
    ///
    /// Время ожидания (сек.) берётся с приоритетом:
    /// 1) переданное значение timeoutSeconds
    /// 2) paymentHoldTimeout из настроек плагина
    /// 3) значение по умолчанию - 300 секунд (5 минут)
    /// </summary>
    public class PendingPrepayManager : IDisposable
    {
        private static readonly PluginLogger
	        _logger = new PluginLogger("PendingPrepayManager");

		public const int DEFAULT_TIMEOUT_SECONDS = 300;

        /// <summary>
        /// Scan period handed to the worker, in milliseconds.
        /// </summary>
        private const int SCAN_INTERVAL_MS = 1000;
        /// <summary>
        /// Minimum gap between two deletion tries for the same order; with a 1000 ms scan, a failed
        /// try is repeated about five scans later.
        /// </summary>
        private const int DELETE_RETRY_INTERVAL_SECONDS = 5;
        /// <summary>
        /// Trace: tries 1 to 5 each raise DeleteAttempts, and on the next eligible scan the count
        /// equals 5, so the entry is dropped without a sixth try.
        /// </summary>
        private const int MAX_DELETE_ATTEMPTS = 5;

        /// <summary>
        /// Used only to unblock an order just before it is deleted or cancelled.
        /// </summary>
        private readonly OrdersSessionsManager ordersSessionsManager;
        /// <summary>
        /// Drives ProcessPendingOrders on the scan interval and is disposed together with this
        /// manager.
        /// </summary>
        private readonly PeriodicWorker pendingOrdersWorker;

        /// <summary>
        /// Заказы, по которым ждём предоплату.
        /// Ключ - id заказа, значение - параметры ожидания.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, PendingOrder> pendingOrders = new ConcurrentDictionary<Guid, PendingOrder>();
        /// <summary>
        /// Volatile, so a Dispose on one thread is seen by the worker scan and by Schedule on other
        /// threads.
        /// </summary>
        private volatile bool disposed;

        public PendingPrepayManager(OrdersSessionsManager ordersSessionsManager)
        {
            this.ordersSessionsManager = ordersSessionsManager;
            pendingOrdersWorker = new PeriodicWorker(ProcessPendingOrders, SCAN_INTERVAL_MS, false, true);
        }

        #region Public methods

        /// <summary>
        /// Планирует ожидание предоплаты для заказа.
        /// </summary>
        public void Schedule(Guid orderId, int? timeoutSeconds)
        {
            // Empty ids are ignored and never enter the dictionary.
            if (orderId == Guid.Empty) return;

            // After Dispose the worker no longer scans, so a new entry would never expire; the
            // call is logged and dropped instead.
            if (disposed)
            {
                _logger.WarnOrder("Skip waiting for prepay: manager already disposed", orderId, nameof(Schedule));
                return;
            }

            // Examples: Schedule(id, 60) waits 60 s whatever the settings say; Schedule(id, null)
            // with paymentHoldTimeout 0 waits 300 s.
            var timeout = GetTimeoutSeconds(timeoutSeconds);

            // The deadline is in local time, and ProcessPendingOrders compares it with
            // DateTime.Now as well, so both sides use the same clock.
            var pendingOrder = new PendingOrder
            {
                TimeoutSeconds = timeout,
                ExpiresAt = DateTime.Now.AddSeconds(timeout)
            };

            // Для повторного плана удаляем предыдущую запись (таймер перезапускается).
            if (pendingOrders.TryRemove(orderId, out var old))
            {
                _logger.InfoOrder($"Restart waiting for prepay. Old timeout: {old.TimeoutSeconds} sec.",
                    orderId, nameof(Schedule));
            }

            // A new PendingOrder resets the attempt count and last-attempt time along with the
            // deadline. Because it is a different instance, a scan still holding the old one
            // cannot remove it through RemovePendingOrder.
            pendingOrders[orderId] = pendingOrder;

            _logger.InfoOrder($"Waiting for prepay during {timeout} sec.", orderId, nameof(Schedule));
        }

        /// <summary>
        /// Отменяет ожидание предоплаты (например, предоплата получена).
        /// </summary>
        public void Cancel(Guid orderId)
        {
            // Removing the entry keeps later scans from acting on the order; an unknown id is a
            // silent no-op.
            if (orderId == Guid.Empty) return;

            if (pendingOrders.TryRemove(orderId, out _))
                _logger.InfoOrder("Waiting for prepay cancelled: prepay received",
                    orderId, nameof(Cancel));
        }

        /// <summary>
        /// Проверяет, что для заказа все ещё ожидается предоплата.
        /// </summary>
        public bool IsWaitingForPrepay(Guid orderId)
        {
            if (orderId == Guid.Empty) return false;

            // True from Schedule until Cancel, a finished deletion, the give-up after five tries,
            // or Dispose.
            return pendingOrders.ContainsKey(orderId);
        }

        /// <summary>
        /// Определяет время ожидания предоплаты (сек.):
        /// переданное значение -> настройка плагина -> значение по умолчанию.
        /// </summary>
        public static int GetTimeoutSeconds(int? timeoutSeconds = null)
        {
            // Zero or negative arguments count as absent and fall through to the setting, which
            // must also be positive to be used.
            if (timeoutSeconds.HasValue && timeoutSeconds.Value > 0)
                return timeoutSeconds.Value;

            if (Properties.Settings.Default.paymentHoldTimeout > 0)
                return Properties.Settings.Default.paymentHoldTimeout;

            return DEFAULT_TIMEOUT_SECONDS;
        }

        #endregion

        /// <summary>
        /// Mutable state for one wait; after Schedule creates it, only the worker scan changes
        /// DeleteAttempts, LastAttemptAt and Number.
        /// </summary>
        private class PendingOrder
        {
            /// <summary>
            /// Время ожидания в секундах.
            /// </summary>
            public int TimeoutSeconds { get; set; }

            /// <summary>
            /// Момент, до которого ожидается предоплата.
            /// </summary>
            public DateTime ExpiresAt { get; set; }

            /// <summary>
            /// Момент последней попытки удаления.
            /// </summary>
            public DateTime? LastAttemptAt { get; set; }

            /// <summary>
            /// Количество неудачных попыток удаления.
            /// </summary>
            public int DeleteAttempts { get; set; }

            /// <summary>
            /// Номер заказа (для уведомлений).
            /// </summary>
            public int Number { get; set; }
        }

        private void ProcessPendingOrders()
        {
            // The whole scan is skipped once the manager is disposed.
            if (disposed) return;

            try
            {
                // One timestamp serves the whole pass, so every entry is judged against the same
                // moment.
                var now = DateTime.Now;

                // Enumerating a ConcurrentDictionary does not throw when Schedule or Cancel change
                // it mid-loop, so entries may appear or vanish during a pass.
                foreach (var kv in pendingOrders)
                {
                    var orderId = kv.Key;
                    var pendingOrder = kv.Value;

                    // Ещё рано удалять
                    if (now < pendingOrder.ExpiresAt) continue;

                    // Повторно удаляем с интервалом, чтобы не спамить при ошибках
                    if (pendingOrder.LastAttemptAt.HasValue
                        && (now - pendingOrder.LastAttemptAt.Value).TotalSeconds < DELETE_RETRY_INTERVAL_SECONDS)
                        continue;

                    // Reached on the first eligible scan after the fifth failed try; the order
                    // itself is left as it is and only the entry is dropped.
                    if (pendingOrder.DeleteAttempts >= MAX_DELETE_ATTEMPTS)
                    {
                        _logger.ErrorOrder($"Can not delete order: prepay was not received and all {MAX_DELETE_ATTEMPTS} attempts failed",
                            orderId, nameof(ProcessPendingOrders));

                        // Number is filled in by TryDeleteOrder once the order is loaded; until
                        // then it keeps its default of 0.
                        Notify($"ObdatecQR: заказ #{pendingOrder.Number} не удалось удалить - не дождались предоплаты ({pendingOrder.TimeoutSeconds} сек.)");

                        RemovePendingOrder(orderId, pendingOrder);
                        continue;
                    }

                    // The try is counted and stamped before it runs, so an exception inside still
                    // counts toward the limit and delays the next try.
                    pendingOrder.DeleteAttempts++;
                    pendingOrder.LastAttemptAt = now;

                    // On false the entry stays and is tried again on a later scan.
                    if (TryDeleteOrder(orderId, pendingOrder))
                        RemovePendingOrder(orderId, pendingOrder);
                }
            }
            catch (Exception ex)
            {
                // An exception here ends the current pass, and the remaining entries wait for the
                // next scan.
                _logger.Error("Error while processing orders waiting for prepay", ex, nameof(ProcessPendingOrders));
            }
        }

        /// <summary>
        /// Пытается удалить заказ или доставку по отсутствию предоплаты.
        /// Возвращает true, если дальнейшие попытки не нужны
        /// (заказ удалён, не найден или уже изменил статус).
        /// </summary>
        private bool TryDeleteOrder(Guid orderId, PendingOrder pendingOrder)
        {
            try
            {
                // The order is reloaded on every try, so a payment or status change since Schedule
                // stops the deletion.
                var order = PluginContext.Operations.TryGetOrderById(orderId);
                if (order == null)
                {
                    _logger.InfoOrder("Order not found", orderId, nameof(TryDeleteOrder));
                    // A missing order needs no deletion, so true drops the entry.
                    return true;
                }

                // Заказ уже закрыт или удалён
                if (order.Status == OrderStatus.Closed || order.Status == OrderStatus.Deleted)
                {
                    _logger.InfoOrder($"Stop waiting for prepay: order status is {order.Status}",
                        order, nameof(TryDeleteOrder));
                    return true;
                }

                // Уже есть оплаты (наличные, кредитная карта и т.д.) - удалять нельзя
                if (order.Payments.Any() || order.ProcessedPaymentsSum > 0)
                {
                    // Any payment or a positive processed sum counts, and returning true drops the
                    // entry while the paid order is kept.
                    _logger.InfoOrder("Stop waiting for prepay: order has payments",
                        order, nameof(TryDeleteOrder));
                    return true;
                }

                // Stored so that the give-up notification can show the order number even if this
                // try fails.
                pendingOrder.Number = order.Number;

                // Unblocking comes first, and a failure here is only logged, so deletion still
                // goes ahead.
                try
                {
                    ordersSessionsManager.UnblockOrder(orderId);
                }
                catch (Exception ex)
                {
                    _logger.ErrorOrder("Error while unblocking order before deletion", order, ex, nameof(TryDeleteOrder));
                }

                // Доставка удаляется отменой доставки указанной причиной
                if (order is IDeliveryOrder deliveryOrder)
                {
                    // Delivery orders take the cancel path instead of DeleteOrder, and its result
                    // decides whether the entry is kept for another try.
                    _logger.WarnOrder($"Prepay was not received in {pendingOrder.TimeoutSeconds} sec. Try to cancel delivery order (attempt {pendingOrder.DeleteAttempts}/{MAX_DELETE_ATTEMPTS})",
                        order, nameof(TryDeleteOrder));

                    return TryCancelDelivery(orderId, pendingOrder);
                }

                _logger.WarnOrder($"Prepay was not received in {pendingOrder.TimeoutSeconds} sec. Try to delete order (attempt {pendingOrder.DeleteAttempts}/{MAX_DELETE_ATTEMPTS})",
                    order, nameof(TryDeleteOrder));

                // An exception from getting credentials or from DeleteOrder lands in the catch
                // below and returns false for a retry.
                var credentials = CredentialsHelper.GetCredentials();
                PluginContext.Operations.DeleteOrder(order, credentials);

                _logger.InfoOrder($"Order deleted: prepay was not received in {pendingOrder.TimeoutSeconds} sec.",
                    order, nameof(TryDeleteOrder));

                Notify($"ObdatecQR: заказ #{order.Number} удалён - не дождались предоплаты ({pendingOrder.TimeoutSeconds} сек.)");

                return true;
            }
            catch (Exception ex)
            {
                _logger.ErrorOrder($"Error while deleting order or cancelling delivery order (attempt {pendingOrder.DeleteAttempts}/{MAX_DELETE_ATTEMPTS})",
                    orderId, ex, nameof(TryDeleteOrder));

                // False keeps the entry, so a later scan tries again until MAX_DELETE_ATTEMPTS is
                // reached.
                return false;
            }
        }

        /// <summary>
        /// Отменяет доставку указанной причиной.
        /// Возвращает true, если отмена больше не требуется.
        /// </summary>
        private static bool TryCancelDelivery(Guid orderId, PendingOrder pendingOrder)
        {
	        var operations = PluginContext.Operations;
            // The order is loaded again as a delivery order to read its cancel and close times.
            var deliveryOrder = operations.TryGetDeliveryOrderById(orderId);
            if (deliveryOrder == null)
            {
                _logger.InfoOrder("Delivery order not found", orderId, nameof(TryCancelDelivery));
                return true;
            }

            // A set CancelTime means the order is already cancelled, so waiting ends.
            if (deliveryOrder.CancelTime.HasValue)
            {
                _logger.InfoOrder("Delivery order already cancelled (" + deliveryOrder.CancelCause?.Name + ")",
                    deliveryOrder, nameof(TryCancelDelivery));
                return true;
            }

            // A closed delivery cannot be cancelled, so waiting stops rather than retrying.
            if (deliveryOrder.CloseTime.HasValue)
            {
                _logger.WarnOrder("Stop waiting for prepay: delivery order is closed and can not be cancelled",
                    deliveryOrder, nameof(TryCancelDelivery));
                return true;
            }

            var deliveryCancelCauseName = DeliveryCancelCauseName;

            // GetDeliveryCancelCause falls back to the first known cause when no name matches, so
            // null here means the cause list was empty or its lookup threw.
            var deliveryCancelCause = GetDeliveryCancelCause(deliveryCancelCauseName);
            if (deliveryCancelCause == null)
            {
                _logger.ErrorOrder($"Can not cancel delivery order: cancel cause '{deliveryCancelCauseName}' not found. Check setting prepay_delivery_cancel_clause_name",
                    deliveryOrder, nameof(TryCancelDelivery));
                // False keeps the entry for another try, and the try counts toward the attempt
                // limit.
                return false;
            }

            // An exception here reaches the catch in TryDeleteOrder, which returns false so the
            // cancel is retried.
            operations.CancelNewDeliveryAndHideItemsFromOlap(deliveryOrder, deliveryCancelCause, CredentialsHelper.GetCredentials());

            _logger.InfoOrder($"Delivery order cancelled: prepay was not received in {pendingOrder.TimeoutSeconds} sec. Cancel cause: {deliveryCancelCause.Name}",
                deliveryOrder, nameof(TryCancelDelivery));

            Notify($"ObdatecQR: заказ #{deliveryOrder.Number} отменён - не дождались предоплаты ({pendingOrder.TimeoutSeconds} сек.)");

            return true;
        }

        /// <summary>
        /// Used when the prepay_delivery_cancel_clause_name setting is null, empty or whitespace.
        /// </summary>
        public const string DEFAULT_DELIVERY_CANCEL_CAUSE_NAME = "Не внесена предоплата Obdatec";

        /// <summary>
        /// Из конфигурации плагина.
        /// Причина отмены доставки, если предоплата не получена.
        /// </summary>
        public static string DeliveryCancelCauseName
        {
	        get
	        {
				var name = Properties.Settings.Default.prepay_delivery_cancel_clause_name;
				// A configured name is trimmed, matching the trimmed cause names that
				// GetDeliveryCancelCause compares against.
				return !string.IsNullOrWhiteSpace(name) ? name.Trim() : DEFAULT_DELIVERY_CANCEL_CAUSE_NAME;
	        }
        }

        /// <summary>
        /// Matches trimmed cause names without regard to case, and null causes or names never
        /// match. With no match it warns and returns the first cause; it returns null for an empty
        /// list or on any exception.
        /// </summary>
        private static Resto.Front.Api.Data.Brd.IDeliveryCancelCause GetDeliveryCancelCause(string cancelCauseName)
        {
            try
            {
                var causes = PluginContext.Operations.GetDeliveryCancelCauses();

                var deliveryCancelCause = causes.FirstOrDefault(cause =>
                    string.Equals(cause?.Name?.Trim(), cancelCauseName, StringComparison.OrdinalIgnoreCase));

                if (deliveryCancelCause == null)
                {
                    _logger.Warn($"Delivery cancel cause not found, using the first available one", null, nameof(GetDeliveryCancelCause));
                    return causes.FirstOrDefault();
                }

                return deliveryCancelCause;
            }
            catch (Exception ex)
            {
                _logger.Error("Error while getting delivery cancel causes", ex, nameof(GetDeliveryCancelCause));
                return null;
            }
        }

        /// <summary>
        /// Topic passed with every cashier notification from this class.
        /// </summary>
        private const string NOTIFICATION_TOPIC = "ObdatecQR";

        /// <summary>
        /// Отправляет уведомление в интерфейс кассы.
        /// </summary>
        private static void Notify(string message)
        {
            // Failures are only logged, so a notification error never breaks the scan or changes a
            // deletion result.
            try
            {
                PluginContext.Operations.AddNotificationMessage(message, NOTIFICATION_TOPIC);
            }
            catch (Exception ex)
            {
                _logger.Error("Error while sending notification", ex, nameof(Notify));
            }
        }

        /// <summary>
        /// Removes the pair only when the stored value is this same PendingOrder instance, through
        /// ICollection.Remove on the ConcurrentDictionary. If Schedule replaced the entry during
        /// the scan, the new wait survives.
        /// </summary>
        private void RemovePendingOrder(Guid orderId, PendingOrder pendingOrder)
        {
            ((ICollection<KeyValuePair<Guid, PendingOrder>>)pendingOrders).Remove(new KeyValuePair<Guid, PendingOrder>(orderId, pendingOrder));
        }

        public void Dispose()
        {
            // The flag is set first so that a scan starting now returns early; then the worker is
            // disposed and the entries cleared, after which IsWaitingForPrepay returns false for
            // every order.
            disposed = true;
            pendingOrdersWorker?.Dispose();
            pendingOrders.Clear();
        }
    }
}
