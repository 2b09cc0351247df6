/*
 * Creates or edits a table or delivery order from a WebSocket command, including its dishes,
 * compound items and modifiers, and returns a CommandHandleResult whose errorCode names the first
 * check that failed. Handle converts the payload and chooses the delivery or table path. Each path
 * validates the request, then either builds a new order in an edit session or syncs an existing
 * order item by item, submits the session, forces a discount recalculation and reads the order
 * again. Item data passes through BuildItemRequests into OrderItemRequest wrappers, then through
 * stop-list checks, then through per-item validation that loads products, sizes and modifier
 * groups before anything is staged. After a successful result the order is registered with the
 * notification and pending-prepay managers, and a background task blocks it in the order sessions
 * manager for the client's timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Data.Organization.Sections;

using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Extensions;

using Resto.Front.Api.ZenbeNo.Helpers;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using Resto.Front.Api.ZenbeNo.Orders;

namespace Resto.Front.Api.ZenbeNo.WebSocket.CommandHandlers
{
    /// <summary>
    /// Создание/изменение заказа т.е. родительский заказ вместе с блюдами и модификаторами
    /// </summary>
    public class CreateOrderCommandHandler : BaseWebSocketCommandHandler
    {
        /// <summary>
        /// crmId is set by the constructor and prefixed to every description this handler builds,
        /// so each reply can be matched to its source; only the exception reply in Handle uses the
        /// request's own crmId instead.
        /// </summary>
        readonly string crmId, iikoVersion, pluginVersion;
        /// <summary>
        /// Default pause in seconds after forcing a discount recalculation.
        /// RecalculateOrderDiscounts uses it when the request gives no calculateDiscountsPause and
        /// multiplies it by 1000, so the default wait is 3000 ms.
        /// </summary>
        private const int PauseForRecalculateDisountsSec = 3;
        /// <summary>
        /// One logger is shared by all instances, and the static helpers such as TryGetProduct log
        /// through it as well.
        /// </summary>
        private static readonly PluginLogger _logger = new PluginLogger("CreateOrderCommandHandler");

        /// <summary>
        /// Менеджер сессий заказов
        /// </summary>
        private readonly OrdersSessionsManager ordersSessionsManager;

        /// <summary>
        /// Менеджер заказов, ожидающих предавторизации
        /// </summary>
        private readonly PendingPrepayManager pendingPrepayManager;

        /// <summary>
        /// Менеджер оповещений об изменениях
        /// </summary>
        private readonly OrderChangeNotificationManager orderChangeNotificationManager;

        // Типы позиций в запросе резервирования
        private const string ProductItemType = "Product";
        /// <summary>
        /// The helpers below compare item type strings case-insensitively, so "compound" and
        /// "COMPOUND" both select the compound path.
        /// </summary>
        private const string CompoundItemType = "Compound";

        // Заменять ли все позиции заказа при его изменении.
        // false - позиции заказа синхронизируются с запросом на месте
        // true - все позиции заказа удаляются и добавляются заново из запроса
        private const bool ReplaceFullOrder = false;

        /// <summary>
        /// Only an explicit compound type routes an item into a CompoundItemRequest; every other
        /// supported value is built as a plain product.
        /// </summary>
        private static bool IsCompoundItemType(string type)
        {
            return string.Equals(type, CompoundItemType, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsProductItemType(string type)
        {
            // A null or empty type counts as a product, so requests that omit the type still work.
            // Any value other than the two constants is rejected by ValidateItemFields as
            // unsupported.
            return string.IsNullOrEmpty(type) || string.Equals(type, ProductItemType, StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsSupportedItemType(string type)
        {
            // Used by ValidateItemFields. For example "Product", "compound" and null pass, while
            // "Combo" fails with INVALID_INPUT.
            return IsProductItemType(type) || IsCompoundItemType(type);
        }

        /// <summary>
        /// Позиция из категории номенклатьры (блюдо или комбо)
        /// </summary>
        private static bool IsManagedItem(IOrderRootItem item)
        {
            // The sync code adds, replaces or deletes only these two kinds. Any other root item
            // kind found in the order is logged and left untouched, both when matched and when
            // missing from the request.
            return item is IOrderProductItem || item is IOrderCompoundItem;
        }

        /// <summary>
        /// Список модификаторов позиции в запросе
        /// </summary>
        private static string ItemModifiersPath(int itemIndex)
        {
            // Builds error paths such as "Items[2].modifiers" that follow the request layout, so
            // an error points to the field the client sent.
            return $"Items[{itemIndex}].modifiers";
        }

        /// <summary>
        /// Модификатор позиции в запросе
        /// </summary>
        private static string ItemModifierPosition(int itemIndex, int modIndex)
        {
            // For itemIndex 2 and modIndex 0 this gives "Items[2].modifiers[0]".
            return $"{ItemModifiersPath(itemIndex)}[{modIndex}]";
        }

        /// <summary>
        /// Позиция, собранная из блюда или комбо
        /// </summary>
        private sealed class OrderItemRequest
        {
            /// <summary>
            /// Индекс позиции в запросе
            /// </summary>
            public int ItemIndex { get; set; }

            /// <summary>
            /// Данные блюда (если тип позиции не Compound)
            /// </summary>
            public OrderCreateItem Item { get; set; }

            /// <summary>
            /// Данные комбо (если тип позиции Compound)
            /// </summary>
            public CompoundItemRequest Compound { get; set; }

            /// <summary>
            /// Позиция собрана из комбо
            /// </summary>
            public bool IsCompound { get { return Compound != null; } }

            /// <summary>
            /// Готовая позиция
            /// </summary>
            public Guid? PositionId
            {
                // BuildItemRequests sets exactly one of Item and Compound, and the ID comes from
                // whichever is set. It stays null when the request gave no positionId, which the
                // sync code treats as a new item.
                get { return Compound == null ? Item?.positionId : Compound.PositionId; }
            }

            /// <summary>
            /// Позиция в заказе по которой ошибка
            /// </summary>
            public string Position { get { return $"Items[{ItemIndex}]"; } }
        }

        /// <summary>
        /// Позиция из компонента комбо
        /// </summary>
        private sealed class CompoundItemComponentRequest
        {
            /// <summary>
            /// Компонент блюдо
            /// </summary>
            public bool IsPrimary { get; set; }

            /// <summary>
            /// Индекс позиции в заказе
            /// </summary>
            public int ItemIndex { get; set; }

            /// <summary>
            /// ID блюда компонента
            /// </summary>
            public Guid ProductId { get; set; }

            /// <summary>
            /// Цена компонента
            /// </summary>
            public decimal? Price { get; set; }

            /// <summary>
            /// Список модификаторов компонента
            /// </summary>
            public List<OrderCreateModifier> Modifiers { get; set; }

            /// <summary>
            /// Блюдо компонента
            /// </summary>
            public IProduct Product { get; set; }

            /// <summary>
            /// Компонент в заказе по которой ошибка
            /// </summary>
            public string Position
            {
                // For the secondary component of item 1 this gives "Items[1].secondaryComponent".
                // Both components of one item share ItemIndex and differ only in this suffix.
                get { return $"Items[{ItemIndex}].{(IsPrimary ? "primaryComponent" : "secondaryComponent")}"; }
            }

            /// <summary>
            /// Список модификаторов в заказе по которой ошибка
            /// </summary>
            public string ModifiersPath { get { return $"{Position}.modifiers"; } }

            /// <summary>
            /// Модификатор в заказе по которой ошибка
            /// </summary>
            /// <param name="modIndex">Индекс модификатора</param>
            public string ModifierPosition(int modIndex)
            {
                // For modIndex 0 of the primary component of item 1 this gives
                // "Items[1].primaryComponent.modifiers[0]".
                return $"{ModifiersPath}[{modIndex}]";
            }
        }

        /// <summary>
        /// Позиция из комбо
        /// </summary>
        private sealed class CompoundItemRequest
        {
            /// <summary>
            /// Индекс позиции в заказе
            /// </summary>
            public int ItemIndex { get; set; }

            /// <summary>
            /// Готовая позиция
            /// </summary>
            public Guid? PositionId { get; set; }

            /// <summary>
            /// ID игрового комбо
            /// </summary>
            public Guid? ProductId { get; set; }

            /// <summary>
            /// Количество для блюда
            /// </summary>
            public decimal Amount { get; set; }

            /// <summary>
            /// Комментарий к блюду
            /// </summary>
            public string Comment { get; set; }

            /// <summary>
            /// ID размера блюда
            /// </summary>
            public Guid? ProductSizeId { get; set; }

            /// <summary>
            /// Общие модификаторы комбо
            /// </summary>
            public List<OrderCreateModifier> CommonModifiers { get; set; }

            /// <summary>
            /// Компонент основное блюда
            /// </summary>
            public CompoundItemComponentRequest PrimaryComponent { get; set; }

            /// <summary>
            /// Компонент дополнительное блюда
            /// </summary>
            public CompoundItemComponentRequest SecondaryComponent { get; set; }

            /// <summary>
            /// Компоненты блюда
            /// </summary>
            public IEnumerable<CompoundItemComponentRequest> Components
            {
                // Yields the primary component before the secondary one and skips absent ones.
                // This order governs validation, stop-list collection, and the order in which
                // components are added to the compound item.
                get
                {
                    if (PrimaryComponent != null)
                        yield return PrimaryComponent;
                    if (SecondaryComponent != null)
                        yield return SecondaryComponent;
                }
            }

            /// <summary>
            /// Позиция в заказе по которой ошибка
            /// </summary>
            public string Position { get { return $"Items[{ItemIndex}]"; } }

            /// <summary>
            /// Список общих модификаторов в заказе по которой ошибка
            /// </summary>
            public string CommonModifiersPath { get { return $"{Position}.modifiers"; } }

            /// <summary>
            /// Общий модификатор в заказе по которой ошибка
            /// </summary>
            /// <param name="modIndex">Индекс модификатора</param>
            public string ModifierPosition(int modIndex)
            {
                // Common modifiers use the item's own modifiers path, for example
                // "Items[4].modifiers[1]". Component modifiers sit under the component path
                // instead.
                return $"{CommonModifiersPath}[{modIndex}]";
            }
        }

        /// <summary>
        /// Ранее подготовленные данные комбо
        /// </summary>
        private sealed class CompoundItemData
        {
            /// <summary>
            /// Игровое комбо
            /// </summary>
            public IProduct Product { get; set; }

            /// <summary>
            /// Размер блюда
            /// </summary>
            public IProductSize Size { get; set; }
        }

        /// <summary>
        /// Продукт на стоп-листе
        /// </summary>
        private sealed class StoppedProduct
        {
            /// <summary>
            /// Objects of this type make up the data list of the PRODUCT_STOPPED reply, one entry
            /// per restricted product ID.
            /// </summary>
            public Guid productId { get; set; }

            public string productName { get; set; }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="ordersSessionsManager">Менеджер сессий заказов</param>
        /// <param name="pendingPrepayManager">Менеджер заказов, ожидающих предавторизации</param>
        /// <param name="crmId">Идентификатор заказа в CRM</param>
        /// <param name="orderChangeNotificationManager">Менеджер оповещений об изменениях</param>
        public CreateOrderCommandHandler(OrdersSessionsManager ordersSessionsManager,
            PendingPrepayManager pendingPrepayManager, string crmId, OrderChangeNotificationManager orderChangeNotificationManager)
        {
            // Stores the shared managers. The same OrdersSessionsManager, PendingPrepayManager and
            // OrderChangeNotificationManager instances serve blocking, prepay scheduling and
            // change tracking for every order this handler touches.
            this.crmId = crmId;
            this.ordersSessionsManager = ordersSessionsManager;
            this.pendingPrepayManager = pendingPrepayManager;
            this.orderChangeNotificationManager = orderChangeNotificationManager;
        }

        /// <summary>
        /// Обработка запроса
        /// </summary>
        /// <param name="request">Данные запроса</param>
        /// <returns></returns>
        public override async Task<CommandHandleResult> Handle(WebSocketRequest request)
        {
            // The method contains no await, so all of the handling, including the discount pause,
            // runs before the returned task completes. Any exception that escapes the order paths
            // ends in the INTERNAL_ERROR reply below.
            try
            {
                _logger.InfoCallerOnly(nameof(Handle));

                // A payload that cannot be converted to OrderCreateRequest throws here and is
                // reported through the catch block.
                var data = request.data.ToObject<OrderCreateRequest>();

                _logger.Info("Try to parse request data", nameof(Handle));

                // The delivery flag alone selects the path. Both paths then choose between create
                // and edit by whether orderId is present.
                var result = (data.delivery) ? HandleDeliveryOrder(data) : HandleTableOrder(data);

                // Both follow-up steps do nothing for a failed result and catch their own
                // exceptions, so neither can turn a successful reply into an error. Tracking runs
                // first; the prepay step may then set waitingPrepay on the reply's Order model.
                TrackOrderForNotification(result, data);
                ScheduleWaitingForPrepay(result, data);

                return result;
            }
            catch (Exception exc)
            {
                // The exception is logged with its details and mapped to a failed result rather
                // than rethrown.
                _logger.Error("Error while handling CreateOrder command", exc, nameof(Handle));
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {request.crmId}. {exc.Message}",
                    errorCode = "INTERNAL_ERROR"
                };
            }
        }

        /// <summary>
        /// Запущено ли ожидание предавторизации отложенного заказа
        /// </summary>
        /// <param name="orderId"></param>
        /// <returns></returns>
        private bool IsOrderWaitingForPrepay(Guid orderId)
        {
            // Reports the manager's current state for the order. It is called only after Schedule,
            // so the flag reflects the scheduling just done.
            return pendingPrepayManager.IsWaitingForPrepay(orderId);
        }

        /// <summary>
        /// Добавление заказа (созданного или изменённого) в наблюдение менеджером оповещений
        /// </summary>
        /// <param name="result">Результат обработки команды</param>
        /// <param name="request">Запрос на создание заказа</param>
        private void TrackOrderForNotification(CommandHandleResult result, OrderCreateRequest request)
        {
            try
            {
                // Null and failed results are not tracked, so a rejected create or edit never puts
                // an order under observation.
                if (result == null || !result.success)
                {
                    return;
                }

                // An ID is required. It comes from the reply's order model or, failing that, from
                // the request's orderId.
                if (GetResultOrderId(result, request) == Guid.Empty)
                {
                    _logger.Warn("Can not take order under observation: order snapshot is not found", null, nameof(TrackOrderForNotification));
                    return;
                }

                // The manager takes the converted Order model, so a successful result whose data
                // is anything else is only logged.
                if (!(result.data is Order orderModel))
                {
                    _logger.Warn("Can not take order under observation: order snapshot is not found", null, nameof(TrackOrderForNotification));
                    return;
                }
                
                orderChangeNotificationManager.AddOrder(orderModel);
            }
            catch (Exception e)
            {
                // Errors here are only logged, and the command result is returned unchanged.
                _logger.Error("Error while taking order under observation", e, nameof(TrackOrderForNotification));
            }
        }

        /// <summary>
        /// Prefers the ID of the order in the reply. If data is not an Order, or its id is empty or
        /// cannot be parsed, it falls back to request.orderId, and it returns Guid.Empty when
        /// neither is available. A new order has no orderId in the request, so only the reply can
        /// supply its ID.
        /// </summary>
        private static Guid GetResultOrderId(CommandHandleResult result, OrderCreateRequest request)
        {
            var orderId = Guid.Empty;
            
            if (result.data is Order resultOrder && !string.IsNullOrEmpty(resultOrder.id))
            {
                // TryParse leaves orderId as Guid.Empty on failure, which triggers the fallback
                // below.
                Guid.TryParse(resultOrder.id, out orderId);
            }

            if (orderId == Guid.Empty && request != null)
            {
                if (request.orderId.HasValue)
                {
                    orderId = request.orderId.Value;
                }
            }

            return orderId;
        }
        
        /// <summary>
        /// Планирование ожидания предавторизации отложенного заказа (созданного или изменённого)
        /// </summary>
        /// <param name="result">Результат создания/изменения заказа</param>
        private void ScheduleWaitingForPrepay(CommandHandleResult result, OrderCreateRequest request)
        {
            try
            {
                // Only successful creates and edits schedule a prepay wait.
                if (result == null || !result.success)
                {
                    return;
                }

                var orderId = GetResultOrderId(result, request);
                if (orderId == Guid.Empty)
                {
                    _logger.Warn("Can not schedule waiting for prepay: order id is empty", null, nameof(ScheduleWaitingForPrepay));
                    return;
                }

                // The request timeout is passed as given and may be null; PendingPrepayManager
                // decides what a missing value means.
                pendingPrepayManager.Schedule(orderId, request?.timeout);

                if (result.data is Order orderModel)
                {
                    // Copies the manager's state into the reply so the client sees whether its
                    // order is now waiting for prepay.
                    orderModel.waitingPrepay = IsOrderWaitingForPrepay(orderId);
                }
            }
            catch (Exception e)
            {
                // Only logged, as in tracking, so a scheduling failure never fails the command.
                _logger.Error("Error while scheduling waiting for prepay", e, nameof(ScheduleWaitingForPrepay));
            }
        }

        /// <summary>
        /// Обработка заказа типа "На столе" (создание, изменение)
        /// </summary>
        /// <param name="request">Данные запроса</param>
        /// <returns></returns>
        private CommandHandleResult HandleTableOrder(OrderCreateRequest request)
        {
            // The shared length checks on externalNumber and comment run first, for both create
            // and edit.
            var baseRequestCheckingResult = BaseValidateOrderRequest(request);
            if (baseRequestCheckingResult != null) return baseRequestCheckingResult;

            // Tables are validated for edits too, so an unknown table ID rejects an edit as well,
            // although only the create path uses the loaded tables.
            var tablesValidationResult = ValidateTables(request.tableIds, out var tables);
            if (tablesValidationResult != null) return tablesValidationResult;

            // Создание нового заказа
            if (!request.orderId.HasValue) return CreateNewOrder(request, tables);
            // Изменение существующего заказа
            return EditOrder(request);
        }

        /// <summary>
        /// Изменение существующего заказа
        /// </summary>
        /// <param name="request">Данные запроса</param>
        /// <returns></returns>
        private CommandHandleResult EditOrder(OrderCreateRequest request)
        {
            // Both callers reach this point only when orderId has a value.
            var orderId = request.orderId.Value;

            // Изменение существующего заказа блокирует его, чтобы на сервере во время обработки запроса не менялся
            ordersSessionsManager.RefreshOrderBlock(orderId, GetHoldTimeout(request));

            // The operation service comes from the order session for this ID. Without a session
            // the order is unknown to this handler and ORDER_NOT_FOUND is returned.
            var operationService = ordersSessionsManager.GetOrderSession(orderId);
            if (operationService == null)
            {
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. Order session not found",
                    errorCode = "ORDER_NOT_FOUND"
                };
            }

            // TryGetOrderById returns null for a missing order; the block set above is then
            // released before replying.
            var existOrder = operationService.TryGetOrderById(orderId);
            if (existOrder == null)
            {
                ordersSessionsManager.UnblockOrder(orderId);
                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. Order not found",
                    errorCode = "ORDER_NOT_FOUND"
                };
            }

            _logger.InfoOrder("Edit existing order", existOrder, nameof(EditOrder));

            // Closed and deleted orders cannot be edited. The block is released and CLOSED is
            // returned before any session is created.
            if (existOrder.Status == OrderStatus.Closed || existOrder.Status == OrderStatus.Deleted)
            {
                ordersSessionsManager.UnblockOrder(orderId);

                return new CommandHandleResult
                {
                    success = false,
                    description = $"CrmId: {crmId}. Order already closed",
                    errorCode = "CLOSED"
                };
            }

            // The delivery and fastfood flags in the request must match the existing order; a
            // mismatch returns INVALID_INPUT before anything is staged.
            var orderTypeValidationResult = ValidateOrderTypeIsNotChanged(request, existOrder);
            if (orderTypeValidationResult != null) return orderTypeValidationResult;

            // Если официант не передали, то он остается прежним
            var waiter = existOrder.Waiter;
            // A waiter named in the request must exist and have an open personal session, which
            // TryResolveWaiter checks; otherwise its error is returned.
            if (request.waiter != null)
            {
                var waiterResolveResult = TryResolveWaiter(request.waiter.id, out var requestedWaiter);
                if (waiterResolveResult != null) return waiterResolveResult;

                waiter = requestedWaiter;
            }

            // A change is needed only for a resolved waiter whose ID differs. An order without a
            // waiter gets one; passing the current waiter changes nothing.
            var waiterWasChanged = waiter != null && waiter.Id != existOrder.Waiter?.Id;
            _logger.InfoOrder("Create order session", existOrder, nameof(EditOrder));
            // All edits below are staged in this session and applied by the SubmitChanges call
            // further down. An early return leaves the session unsubmitted.
            var session = TryExecuteOperationWithIOperationServiceFallback(existOrder.Id,
                operationService, os => os.CreateEditSession());

            if (waiterWasChanged)
            {
                _logger.InfoOrder($"Change waiter to {waiter.Id}", existOrder, nameof(EditOrder));
                session.ChangeOrderWaiter(existOrder, waiter);
            }

            // Если номер заказа не передали, он не меняется
            if (!string.IsNullOrEmpty(request.externalNumber) && request.externalNumber != existOrder.ExternalNumber)
            {
                // An empty or missing externalNumber keeps the current number, and an identical
                // value is not sent again.
                _logger.InfoOrder("Change external number", existOrder, nameof(EditOrder));
                session.ChangeOrderExternalNumber(request.externalNumber, existOrder);
            }

            // Comment changes are best effort: a failure is logged, and the edit continues with
            // items and submission.
            try
            {
                // Если комментарий не передали, он не меняется
                if (!string.IsNullOrEmpty(request.comment) && existOrder.Comment != request.comment)
                {
                    _logger.InfoOrder("Change comment", existOrder, nameof(EditOrder));
                    session.ChangeOrderComment(request.comment, existOrder);
                }

                // For a delivery order the delivery comment is updated as well, compared against
                // the delivery order's own comment.
                if (existOrder is IDeliveryOrder deliveryOrder && !string.IsNullOrEmpty(request.comment) && deliveryOrder.Comment != request.comment)
                {
                    _logger.InfoOrder("Change comment", existOrder, nameof(EditOrder));
                    session.ChangeDeliveryComment(request.comment, deliveryOrder);
                }
            }
            catch (Exception exc)
            {
                _logger.ErrorOrder("Change comment failed", existOrder, exc, nameof(EditOrder));
            }

            // Items are attached to the first existing guest. Only an order with no guests gets
            // new ones, created from request.guests.
            IOrderGuestItemStub guest = existOrder.Guests?.FirstOrDefault();
            if (guest == null)
            {
                _logger.InfoOrder("Add guest", existOrder, nameof(EditOrder));
                guest = AddOrderGuests(session, existOrder, request);
            }

            // Синхронизация блюд/комбо только в рамках плагина
            _logger.InfoOrder("Sync items", existOrder, nameof(EditOrder));
            // Item sync stages adds, updates, replacements and deletions in the session. Any error
            // reply returns before submission, so none of the staged changes reach the order.
            var addItemsResult = SyncOrderItems(session, existOrder, request, guest);
            if (addItemsResult != null) return addItemsResult;

            // Submitted with the credentials of the effective waiter, which is the requested
            // waiter or the order's current one.
            TryExecuteOperationWithIOperationServiceFallback(existOrder.Id, operationService, os => os.SubmitChanges(session, CredentialsHelper.GetCredentials(waiter)));

            // Runs after submission with the default credentials, so discounts are computed on the
            // saved items. It also waits out the pause before the order is read again.
            RecalculateOrderDiscounts(existOrder, operationService, CredentialsHelper.GetCredentials(), request.calculateDiscountsPause);

            // Read again so the reply shows the submitted changes and the recalculated discounts,
            // not the snapshot taken before editing.
            var updatedOrder = TryExecuteOperationWithIOperationServiceFallback(existOrder.Id, operationService, os => os.GetOrderById(existOrder.Id));

            // Starts the background block that holds the order for the client's timeout; the reply
            // does not wait for it.
            HoldOrderAfterCreate(updatedOrder, request);

            return new CommandHandleResult
            {
                success = true,
                description = $"CrmId: {crmId}. Order changed successfully",
                data = OrderConverter.ConvertToOrder(updatedOrder, null, pendingPrepayManager)
            };
        }
        
        /// <summary>
        /// Пересчет дисконтов в заказе
        /// </summary>
        /// <param name="order"></param>
        /// <param name="operationService"></param>
        /// <param name="credentials"></param>
        /// <param name="calculateDiscountTimeout"></param>
        private void RecalculateOrderDiscounts(IOrder order, IOperationService operationService, ICredentials credentials, int? calculateDiscountTimeout)
        {
            // Forces a recalculation by writing a placeholder comment and then the original one.
            // Each call looks the order up by ID again, so it works on the latest state. Any
            // failure only logs a warning, and the pause below still happens.
            try
            {
                // Read again: the order given may be the snapshot from before an edit of the comment.
                var originalComment = TryExecuteOperationWithIOperationServiceFallback(order.Id, operationService, os => os.GetOrderById(order.Id)).Comment;

                // нужно временно поменять комментарий, чтобы форсировать пересчет Discounts
                TryExecuteOperationWithIOperationServiceFallback(order.Id, operationService, os =>
                    os.ChangeOrderComment(
                        "Comment for refresh order", 
                        os.GetOrderById(order.Id),
                        credentials));

                // Restores the comment read before the placeholder was written, so the visible
                // comment ends as it was.
                TryExecuteOperationWithIOperationServiceFallback(order.Id, operationService, os =>
                    os.ChangeOrderComment(
                        originalComment,
                        os.GetOrderById(order.Id),
                        credentials));
            }
            catch (Exception e)
            {
                _logger.WarnOrder("Error while change comment for recalculate discounts", order, e, nameof(RecalculateOrderDiscounts));
            }

            // нужно подождать как минимум секунду, чтобы дисконты пересчитались правильно
            var sleepTime = (calculateDiscountTimeout ?? PauseForRecalculateDisountsSec) * 1000;

            // The pause is in milliseconds. A null request value gives 3 * 1000 = 3000 ms, a value
            // of 1 gives 1000 ms, and 0 or a negative value skips the sleep. The current thread is
            // blocked for the whole pause.
            if (sleepTime > 0)
                Thread.Sleep(sleepTime);
        }

        /// <summary>
        /// Returns null when both flags match. The delivery check runs first: editing a table order
        /// with delivery = true yields INVALID_INPUT naming the order as a table order, and the
        /// fastfood message appears only when the order type matches.
        /// </summary>
        private CommandHandleResult ValidateOrderTypeIsNotChanged(OrderCreateRequest request, IOrder existOrder)
        {
            var existOrderIsDelivery = existOrder is IDeliveryOrder;

            if (request.delivery != existOrderIsDelivery)
            {
                var error = $"CrmId: {crmId}. Order type can not be changed: order {existOrder.Id} is a " +
                            $"{(existOrderIsDelivery ? "delivery" : "table")} order, request has delivery = {request.delivery}";

                _logger.Error(error, null, nameof(ValidateOrderTypeIsNotChanged));
                
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = error
                };
            }

            if (request.fastfood != existOrder.IsFastFoodOrder)
            {
                var error = $"CrmId: {crmId}. Fastfood flag can not be changed: order {existOrder.Id} has fastfood = {existOrder.IsFastFoodOrder}, request has fastfood = {request.fastfood}";

                _logger.Error(error, null, nameof(ValidateOrderTypeIsNotChanged));

                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = error
                };
            }

            return null;
        }

        /// <summary>
        /// Ставит созданный или изменённый заказ на стойку.
        /// </summary>
        /// <param name="order"></param>
        private void HoldOrderAfterCreate(IOrder order, OrderCreateRequest request)
        {
            // обработка в отдельном потоке, чтобы сразу ответить клиенту, что заказ создался
            Task.Run(() =>
            {
                // Runs on a thread-pool task that nobody awaits, so the reply is sent without
                // waiting for it. Exceptions are caught here because nothing else observes this
                // task.
                try
                {
                    var timeout = GetHoldTimeout(request);
                    // после создания заказа сессию не создаем, чтобы за время которое заказ будет удерживать
                    // тот, кто закрил заказ на другом вебсокете и параллельно сделал предавторизацию на этом вебсокете,
                    // не нарушил идемпотентность, которая поддерживается работой с сессиями заказов
                    if (ordersSessionsManager.IsOrderBlocked(order.Id))
                    {
                        // An edit already refreshed the block when it started, so here the block
                        // is only extended. A newly created order has no block yet and gets one
                        // below.
                        ordersSessionsManager.RefreshOrderBlock(order.Id, timeout);
                        return;
                    }

                    // Blocks the order for the number of seconds taken from the request's timeout.
                    ordersSessionsManager.BlockOrder(order, timeout);
                }
                catch (Exception e)
                {
                    _logger.ErrorOrder("Error while blocking order by create order", order, e, nameof(HoldOrderAfterCreate));
                }
            });
        }

        /// <summary>
        /// Таймаут (в секундах) для блокировки заказа на время (пред)авторизации, управляется клиентом через OrderCreateRequest
        /// </summary>
        private static int GetHoldTimeout(OrderCreateRequest request)
        {
            // The request's timeout, or null when the request itself is null, is converted to
            // seconds by PendingPrepayManager.
            return PendingPrepayManager.GetTimeoutSeconds(request?.timeout);
        }

        /// <summary>
        /// Создание нового заказа
        /// </summary>
        /// <param name="request">Данные запроса</param>
        /// <param name="tables">Столики</param>
        /// <returns></returns>
        private CommandHandleResult CreateNewOrder(OrderCreateRequest request, List<ITable> tables)
        {
            // Waiter resolution can fail only when the request names a waiter. Without one, the
            // order is created on a default waiter or with no waiter at all.
            var orderWaiterResolveResult = ResolveOrderWaiter(request, out var waiter);
            if (orderWaiterResolveResult != null) return orderWaiterResolveResult;

            // Unlike an edit, a new order is built in an edit session taken from
            // PluginContext.Operations directly and is submitted there.
            var editSession = PluginContext.Operations.CreateEditSession();

            // The order is created on the validated tables, which may be none, with the request's
            // fastfood flag and the resolved waiter, which may be null.
            var newOrder = editSession.CreateOrder(tables, request.fastfood, false, waiter);

            if (!string.IsNullOrEmpty(request.externalNumber))
                editSession.ChangeOrderExternalNumber(request.externalNumber, newOrder);

            //Имя источника заказа для того чтобы выделять заказы с Obdatec на кухонном экране
            editSession.ChangeOrderOriginName("Obdatec", newOrder);

            if (!string.IsNullOrEmpty(request.comment))
                editSession.ChangeOrderComment(request.comment, newOrder);

            // Guests are created before items because every item is added for a guest. The last
            // guest created receives all the items.
            var guest = AddOrderGuests(editSession, newOrder, request);

            // reuseRequestIds is true, so a positionId given in the request becomes the ID of the
            // new order item, and duplicate IDs are rejected first. An error here returns before
            // submission, so no order is created.
            var addItemsResult = AddOrderItems(editSession, newOrder, guest, request.items, true);
            if (addItemsResult != null) return addItemsResult;

            // Get maps the unsubmitted stub to the order that submission produced.
            var orderCreated = PluginContext.Operations
                .SubmitChanges(editSession, CredentialsHelper.GetCredentials(waiter))
                .Get(newOrder);

            // The same recalculation and pause as for edits, applied to the order just created.
            RecalculateOrderDiscounts(orderCreated, PluginContext.Operations, CredentialsHelper.GetCredentials(), request.calculateDiscountsPause);

            // Read again after the recalculation so the reply carries current totals.
            var createdPlaceOrder = PluginContext.Operations.GetOrderById(orderCreated.Id);

            HoldOrderAfterCreate(createdPlaceOrder, request);

            return new CommandHandleResult
            {
                success = true,
                description = $"CrmId: {crmId}. Order created successfully",
                data = OrderConverter.ConvertToOrder(createdPlaceOrder, null, pendingPrepayManager)
            };
        }

        /// <summary>
        /// Добавление гостя и получение его идентификатора (нужно передавать при создании блюд)
        /// </summary>
        /// <param name="session"></param>
        /// <param name="order"></param>
        /// <param name="request">Данные запроса</param>
        /// <returns></returns>
        private static IOrderGuestItemStub AddOrderGuests(IEditSession session, IOrderStub order, OrderCreateRequest request)
        {
            // Returns the last guest added, which is the guest that later items are attached to.
            IOrderGuestItemStub guest = null;
            // With a count of 3 this adds "Гость 1", "Гость 2" and "Гость 3" and returns the
            // third. A missing, zero or negative count adds a single guest named "Гость".
            if (request.guests?.count > 0)
                for (int i = 0; i < request.guests.count; i++)
                    guest = session.AddOrderGuest("Гость " + (i + 1), order);
            else guest = session.AddOrderGuest("Гость", order);

            return guest;
        }

        /// <summary>
        /// Получение официанта для нового заказа
        /// </summary>
        /// <param name="request">Данные запроса</param>
        /// <param name="waiter">Найденный по данным запроса официант</param>
        /// <returns></returns>
        private CommandHandleResult ResolveOrderWaiter(OrderCreateRequest request, out IUser waiter)
        {
            // Returns null both when a waiter was found and when no waiter was requested. Only an
            // explicitly requested waiter that fails TryResolveWaiter produces an error.
            waiter = null;

            if (request.waiter == null)
            {
                // A missing default waiter is not an error; the order is then created with a null
                // waiter.
                if (TryGetDefaultWaiter(out waiter))
                {
                    _logger.Info($"Order is created on default waiter {waiter.Id}", nameof(ResolveOrderWaiter));
                }
                else
                {
                    _logger.Warn("Order is created without waiter: default waiter is not available", null, nameof(ResolveOrderWaiter));
                }

                return null;
            }

            var waiterResolveResult = TryResolveWaiter(request.waiter.id, out waiter);
            if (waiterResolveResult != null) return waiterResolveResult;

            _logger.Info($"Order is created on waiter {request.waiter.id}", nameof(ResolveOrderWaiter));
            return null;
        }

        /// <summary>
        /// Получение первого доступного официанта для заказов без официанта
        /// </summary>
        /// <param name="waiter">Доступный официант</param>
        /// <returns>True, если официант найден успешно</returns>
        private bool TryGetDefaultWaiter(out IUser waiter)
        {
            waiter = null;

            try
            {
                // The default credentials identify the user taken as the default waiter. If that
                // user's personal session is closed, it is opened below.
                var credentials = CredentialsHelper.GetCredentials();

                var user = PluginContext.Operations.GetUser(credentials);
                if (user == null)
                {
                    _logger.Warn("Default waiter not found", null, nameof(TryGetDefaultWaiter));
                    return false;
                }

                // A closed session that cannot be opened makes the default waiter unavailable
                // rather than failing the command.
                if (!user.IsSessionOpen && !OpenWaiterSession(credentials, user))
                {
                    return false;
                }

                waiter = user;
                _logger.Info($"Default waiter is {user.Id}", nameof(TryGetDefaultWaiter));
                return true;
            }
            catch (Exception exc)
            {
                // Any exception means there is no default waiter. waiter is reset so callers never
                // see a partly set value.
                _logger.Warn("Error on get default waiter", exc, nameof(TryGetDefaultWaiter));
                waiter = null;
                return false;
            }
        }

        /// <summary>
        /// Открытие смены пользователя
        /// </summary>
        /// <param name="credentials">Данные администратора</param>
        /// <param name="user">Пользователь</param>
        /// <returns></returns>
        private bool OpenWaiterSession(ICredentials credentials, IUser user)
        {
            try
            {
                _logger.Info($"Try open session for waiter {user.Id}", nameof(OpenWaiterSession));

                // OpenPersonalSession reports failure by returning false; both that and an
                // exception make this method return false.
                if (!PluginContext.Operations.OpenPersonalSession(credentials, null, user))
                {
                    _logger.Warn($"Session for waiter {user.Id} was not opened", null, nameof(OpenWaiterSession));
                    return false;
                }

                _logger.Info($"Session for waiter {user.Id} was opened", nameof(OpenWaiterSession));
                return true;
            }
            catch (Exception exc)
            {
                _logger.Warn($"Error on open session for waiter {user.Id}", exc, nameof(OpenWaiterSession));
                return false;
            }
        }


        /// <summary>
        /// Получение официанта по ID с проверкой на то что сессия этого официанта открыта
        /// </summary>
        /// <param name="waiterId">ID официанта</param>
        /// <param name="waiter">Официант</param>
        /// <returns></returns>
        private CommandHandleResult TryResolveWaiter(Guid waiterId, out IUser waiter)
        {
            // The checks run in order: empty ID, unknown user, then closed session, each with its
            // own errorCode. Callers use waiter only when null is returned.
            waiter = null;
            if (waiterId == Guid.Empty)
            {
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Waiter id is empty"
                };
            }

            // Unlike the default waiter, a requested waiter's session is never opened here; a
            // closed session is rejected.
            waiter = PluginContext.Operations.TryGetUserById(waiterId);
            if (waiter == null)
            {
                _logger.Error($"Waiter {waiterId} not found", null, nameof(TryResolveWaiter));
                return new CommandHandleResult
                {
                    errorCode = "WAITER_NOT_FOUND",
                    description = $"CrmId: {crmId}. Waiter {waiterId} not found"
                };
            }

            if (!waiter.IsSessionOpen)
            {
                _logger.Error($"Waiter {waiterId} has no open session", null, nameof(TryResolveWaiter));
                return new CommandHandleResult
                {
                    errorCode = "WAITER_SESSION_CLOSED",
                    description = $"CrmId: {crmId}. Waiter {waiterId} has no open session"
                };
            }

            return null;
        }

        /// <summary>
        /// Обработка заказа типа "Доставка" (создание, изменение)
        /// </summary>
        /// <param name="request">Данные запроса</param>
        /// <returns></returns>
        private CommandHandleResult HandleDeliveryOrder(OrderCreateRequest request)
        {
            // Customer data is checked only for deliveries, and both name and phone must contain
            // non-whitespace text.
            var baseRequestCheckingResult = BaseValidateOrderRequest(request);
            if (baseRequestCheckingResult != null) return baseRequestCheckingResult;

            if (request.customer == null)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Customer is null"
                };
            if (string.IsNullOrWhiteSpace(request.customer.name))
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Customer name is empty"
                };
            if (string.IsNullOrWhiteSpace(request.customer.phone))
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Customer phone is empty"
                };

            // есть ли клиент с таким телефоном
            var client = PluginContext.Operations.TryGetClientByPhone(request.customer.phone, CredentialsHelper.GetCredentials());

            // клиента с данным телефоном не нашли
            if (client == null)
            {
                // создаем нового клиента
                _logger.Info("Create new guest", nameof(HandleDeliveryOrder));

                // The client is looked up by phone and created when absent, with a new ID, the
                // request's name and the phone as the main number. This happens before the
                // create-or-edit split, so an edit request can also create a client.
                client = PluginContext.Operations.CreateClient(Guid.NewGuid(),
                                               request.customer.name,
                                               new List<PhoneDto> { new PhoneDto {IsMain = true, PhoneValue = request.customer.phone } },
                                               null, DateTime.Now, CredentialsHelper.GetCredentials());
            }

            // Если id заказа не указан, то это новый заказ
            if (!request.orderId.HasValue) return CreateNewDeliveryOrder(request, client);
            // Если id есть, то заказ нужно изменить, переносим обработку в специализированный метод
            return EditOrder(request);
        }

        /// <summary>
        /// Создание нового заказа типа "Доставка"
        /// </summary>
        /// <param name="request">Запрос</param>
        /// <param name="client">Клиент заказа</param>
        /// <returns>Результат работы команды</returns>
        private CommandHandleResult CreateNewDeliveryOrder(OrderCreateRequest request, IClient client)
        {
            // The same waiter rule as for table orders.
            var orderWaiterResolveResult = ResolveOrderWaiter(request, out var waiter);
            if (orderWaiterResolveResult != null) return orderWaiterResolveResult;

            var editSession = PluginContext.Operations.CreateEditSession();

            // получение нужного типа заказа 
            var orderType = PluginContext.Operations.GetOrderTypes()
                .FirstOrDefault(x => x.OrderServiceType == OrderServiceTypes.DeliveryByClient);

            // The first order type with the DeliveryByClient service type is used. If none is
            // configured, ORDER_TYPE_NOT_FOUND is returned before anything is staged.
            if (orderType == null)
                return new CommandHandleResult
                {
                    errorCode = "ORDER_TYPE_NOT_FOUND",
                    description = $"CrmId: {crmId}. 'DeliveryByClient' order type not found"
                };

            // создание новой нереализованной доставки 
            var unsubmittedOrder = editSession.CreateDeliveryOrder(null, DateTime.Now, request.customer.phone,
                                                                   null,
                                                                   DateTime.Now, orderType, client, waiter);

            if (!string.IsNullOrEmpty(request.externalNumber))
                editSession.ChangeOrderExternalNumber(request.externalNumber, unsubmittedOrder);

            //Имя источника заказа для того чтобы выделять заказы с Obdatec на кухонном экране
            editSession.ChangeOrderOriginName("Obdatec", unsubmittedOrder);

            // The comment is written both as the order comment and as the delivery comment,
            // matching the two comments EditOrder compares for delivery orders.
            if (!string.IsNullOrEmpty(request.comment))
            {
                editSession.ChangeOrderComment(request.comment, unsubmittedOrder);
                editSession.ChangeDeliveryComment(request.comment, unsubmittedOrder);
            }

            var guest = AddOrderGuests(editSession, unsubmittedOrder, request);

            // The same item path as for table orders, with request positionIds reused as item IDs.
            var addItemsResult = AddOrderItems(editSession, unsubmittedOrder, guest, request.items, true);
            if (addItemsResult != null) return addItemsResult;

            // Submitted with the waiter's credentials; discounts are then recalculated with the
            // default credentials.
            var orderCreated = PluginContext.Operations
                .SubmitChanges(editSession, CredentialsHelper.GetCredentials(waiter))
                .Get(unsubmittedOrder);

            RecalculateOrderDiscounts(orderCreated, PluginContext.Operations, CredentialsHelper.GetCredentials(), request.calculateDiscountsPause);

            var createdDeliveryOrder = PluginContext.Operations.GetOrderById(orderCreated.Id);

            HoldOrderAfterCreate(createdDeliveryOrder, request);

            return new CommandHandleResult
            {
                success = true,
                description = $"CrmId: {crmId}. Order created successfully",
                data = OrderConverter.ConvertToOrder(createdDeliveryOrder, null, pendingPrepayManager)
            };
        }

        /// <summary>
        /// Преобразование запроса в позиции заказа (блюдо или комбо), проверка полей и загрузка продуктов
        /// </summary>
        /// <param name="items">Позиции из запроса</param>
        /// <param name="requests">Загруженные позиции заказа</param>
        /// <returns>Результат валидации (ошибка) или null, если данные корректные</returns>
        private CommandHandleResult BuildItemRequests(List<OrderCreateItem> items, out List<OrderItemRequest> requests)
        {
            // requests stays null on any error, and callers read it only when null is returned.
            requests = null;

            // A null or empty list fails with EMPTY_ORDER, so neither a create nor an edit can
            // leave an order without request items.
            var itemsValidationResult = ValidateItems(items);
            if (itemsValidationResult != null) return itemsValidationResult;

            var itemRequests = new List<OrderItemRequest>();

            for (int i = 0; i < items.Count; i++)
            {
                var item = items[i];
                // A null entry is reported with its index, for example "Items[3]: item is null".
                if (item == null)
                    return new CommandHandleResult
                    {
                        errorCode = "INVALID_INPUT",
                        description = $"CrmId: {crmId}. Items[{i}]: item is null"
                    };

                // Type, amount, price and comment are checked here for every item; whether the
                // product exists is checked later, when the item is added.
                var itemCheckingResult = ValidateItemFields(item, i);
                if (itemCheckingResult != null) return itemCheckingResult;

                // Non-compound items are wrapped as they are. Their productId and modifiers are
                // validated later by ValidateItem and ValidateMod.
                if (!IsCompoundItemType(item.type))
                {
                    itemRequests.Add(new OrderItemRequest { ItemIndex = i, Item = item });
                    continue;
                }

                // A compound item needs a primary component; the secondary one is optional.
                if (item.primaryComponent == null)
                    return new CommandHandleResult
                    {
                        errorCode = "INVALID_INPUT",
                        description = $"CrmId: {crmId}. Items[{i}]: compound item has no primary component"
                    };

                // An empty productId becomes null, which later makes ValidateCompoundItem choose
                // the compound product from the components. The item's modifiers become the
                // compound's common modifiers.
                var compound = new CompoundItemRequest
                {
                    ItemIndex = i,
                    PositionId = item.positionId,
                    ProductId = item.productId == Guid.Empty ? (Guid?)null : item.productId,
                    Amount = item.amount,
                    Comment = item.comment,
                    ProductSizeId = item.productSizeId,
                    CommonModifiers = item.modifiers,
                    PrimaryComponent = CreateComponentRequest(item.primaryComponent, i, true),
                    SecondaryComponent = item.secondaryComponent == null ? null : CreateComponentRequest(item.secondaryComponent, i, false),
                };
                itemRequests.Add(new OrderItemRequest { ItemIndex = i, Compound = compound });
            }

            // Order and indices match the request, so error positions refer to the client's own
            // list.
            requests = itemRequests;
            return null;
        }

        /// <summary>
        /// Copies the request component. Product stays null until ValidateCompoundComponent loads
        /// it, and that must happen before AddCompoundComponent or
        /// ValidateCompoundComponentsTemplate read it.
        /// </summary>
        private static CompoundItemComponentRequest CreateComponentRequest(OrderCreateComponent component, int itemIndex, bool isPrimary)
        {
            return new CompoundItemComponentRequest
            {
                IsPrimary = isPrimary,
                ItemIndex = itemIndex,
                ProductId = component.productId,
                Price = component.price,
                Modifiers = component.modifiers,
            };
        }

        /// <summary>
        /// Добавление позиций (блюда и комбо) в заказ
        /// </summary>
        /// <param name="session">Сессия</param>
        /// <param name="order">Созданный заказ</param>
        /// <param name="guest">Гость заказа</param>
        /// <param name="items">Модели позиций заказа</param>
        /// <param name="reuseRequestIds">Выставлять ли в заказе Ids позиций (блюдо или комбо из запроса)</param>
        /// <returns></returns>
        private CommandHandleResult AddOrderItems(IEditSession session, IOrderStub order, IOrderGuestItemStub guest,
            List<OrderCreateItem> items, bool reuseRequestIds)
        {
            // Builds and checks the wrappers, then runs the whole-list checks before any item is
            // staged, so a stop-list failure adds nothing.
            var buildItemRequestsResult = BuildItemRequests(items, out var itemRequests);
            if (buildItemRequestsResult != null) return buildItemRequestsResult;

            // Duplicate IDs matter only when request IDs become item IDs; when new IDs are
            // assigned they are not checked.
            if (reuseRequestIds)
            {
                var duplicatePositionIdsValidationResult = ValidateDuplicatePositionIds(itemRequests);
                if (duplicatePositionIdsValidationResult != null) return duplicatePositionIdsValidationResult;
            }

            // All stop-listed products in the request are reported together in one reply.
            var stopListValidationResult = ValidateStopList(itemRequests);
            if (stopListValidationResult != null) return stopListValidationResult;

            // Items are added in request order. The first failing item ends the loop and leaves
            // earlier items staged in the unsubmitted session.
            foreach (var itemRequest in itemRequests)
            {
                // When reuseRequestIds is false, null is passed and the session assigns new IDs.
                var addItemResult = AddOrderItemByType(session, order, guest, itemRequest, reuseRequestIds ? itemRequest.PositionId : (Guid?)null);
                if (addItemResult != null) return addItemResult;
            }

            return null;
        }

        /// <summary>
        /// Добавление позиции заказа одного типа: блюдо или комбо
        /// </summary>
        /// <param name="session">Сессия</param>
        /// <param name="order">Заказ</param>
        /// <param name="guest">Гость заказа</param>
        /// <param name="request">Данные позиции заказа</param>
        /// <param name="positionId">ID позиции заказа</param>
        /// <returns></returns>
        private CommandHandleResult AddOrderItemByType(IEditSession session, IOrderStub order, IOrderGuestItemStub guest,
            OrderItemRequest request, Guid? positionId)
        {
            // Dispatches on which wrapper field is set. A null positionId means the item gets a
            // new ID.
            if (!request.IsCompound)
            {
                return AddOrderItem(session, order, guest, request.Item, request.ItemIndex, positionId);
            }
            return AddCompoundOrderItem(session, order, guest, request, positionId);
        }

        /// <summary>
        /// Замена уже существующей позиции заказа на наполненену новыми данными требуемого типа: блюдо или комбо
        /// </summary>
        /// <param name="session">Сессия</param>
        /// <param name="existOrder">Заказ</param>
        /// <param name="guest">Гость заказа</param>
        /// <param name="existingItem">Существующая позиция заказа</param>
        /// <param name="itemRequest">Данные позиции заказа</param>
        /// <param name="requestedType">Тип позиции из запроса (для сообщений об ошибках)</param>
        /// <returns></returns>
        private CommandHandleResult ReplaceItemWithRequestType(IEditSession session, IOrder existOrder,
            IOrderGuestItemStub guest, IOrderRootItem existingItem, OrderItemRequest itemRequest, string requestedType)
        {
            // The old item is deleted in the session, and a new item of the requested type is
            // added with a new ID; the request's positionId is not reused for the replacement.
            _logger.InfoOrder($"Replace item {existingItem.Id} ({existingItem.GetType().Name}) with a {requestedType} item", existOrder, nameof(ReplaceItemWithRequestType));
            session.DeleteOrderItem(existOrder, existingItem);

            return AddOrderItemByType(session, existOrder, guest, itemRequest, null);
        }

        /// <summary>
        /// Собрать комбо и добавить в заказ
        /// </summary>
        /// <param name="session">Сессия</param>
        /// <param name="order">Заказ</param>
        /// <param name="guest">Гость заказа</param>
        /// <param name="request">Данные комбо</param>
        /// <param name="positionId">ID готового комбо</param>
        /// <returns></returns>
        private CommandHandleResult AddCompoundOrderItem(IEditSession session, IOrderStub order, IOrderGuestItemStub guest,
                                                         OrderItemRequest request, Guid? positionId)
        {
            var compound = request.Compound;

            // Validation loads the component products and chooses the compound product and size
            // before anything is staged, so an invalid compound adds nothing.
            var validationResult = ValidateCompoundItem(compound, out var data);
            if (validationResult != null) return validationResult;

            // With a positionId the compound item keeps that ID; otherwise the session assigns
            // one. Every item added here uses AllSamePriority as its course.
            var newCompoundItem = positionId.HasValue
                ? session.AddOrderCompoundItem(
                    positionId.Value, data.Product, order, guest, data.Size, OrderItemCourse.AllSamePriority)
                : session.AddOrderCompoundItem(
                    data.Product, order, guest, data.Size, OrderItemCourse.AllSamePriority);

            // The amount call is skipped when the requested amount is exactly 1.
            if (compound.Amount != Decimal.One)
            {
                session.ChangeOrderCookingItemAmount(compound.Amount, newCompoundItem, order);
            }

            if (!string.IsNullOrEmpty(compound.Comment))
            {
                session.ChangeOrderItemComment(compound.Comment, order, newCompoundItem);
            }

            // Components are added after the compound item exists, primary first, and each
            // component's modifiers are added right after that component.
            foreach (var component in compound.Components)
            {
                var addComponentResult = AddCompoundComponent(session, order, newCompoundItem, component);
                if (addComponentResult != null) return addComponentResult;
            }

            // Common modifiers are added last and are checked against the compound product's
            // template.
            var commonModifiers = compound.CommonModifiers;
            if (commonModifiers == null) return null;

            for (int i = 0; i < commonModifiers.Count; i++)
            {
                // Each modifier gets its request path, for example "Items[0].modifiers[2]", for
                // error messages.
                var addCompoundModifierResult = AddCompoundCommonModifier(
                    session, order, data.Product, newCompoundItem, commonModifiers[i], compound.ModifierPosition(i));

                if (addCompoundModifierResult != null) return addCompoundModifierResult;
            }

            return null;
        }

        /// <summary>
        /// Собрать компонент комбо и добавить в заказ
        /// </summary>
        /// <param name="session">Сессия</param>
        /// <param name="order">Заказ</param>
        /// <param name="compoundItem">Комбо</param>
        /// <param name="component">Данные компонента комбо</param>
        /// <returns></returns>
        private CommandHandleResult AddCompoundComponent(IEditSession session, IOrderStub order,
            IOrderCompoundItemStub compoundItem, CompoundItemComponentRequest component)
        {
            // The request price, which may be null, is passed through together with the component
            // product loaded during validation.
            var componentStub = component.IsPrimary
                ? session.AddPrimaryComponent(component.Product, order, compoundItem, component.Price)
                : session.AddSecondaryComponent(component.Product, order, compoundItem, component.Price);

            var modifiers = component.Modifiers;
            if (modifiers == null) return null;

            for (int i = 0; i < modifiers.Count; i++)
            {
                var mod = modifiers[i];
                // Component modifiers are validated with isCompoundComponent set to true, so
                // ValidateModifierGroup looks at the splittable modifiers of the component
                // product's template when that product has one.
                var modValidationResult = ValidateMod(mod, component.Product, component.ModifierPosition(i), out var modifierProduct, out var parentGroup, true);

                if (modValidationResult != null) return modValidationResult;

                // Modifiers are attached to the component stub, not to the compound item.
                session.AddOrderModifierItem(mod.amount, modifierProduct, parentGroup, order, componentStub, price: mod.price);
            }
            return null;
        }

        /// <summary>
        /// Проверка общего модификатора комбо и загрузка его продукта с группой
        /// </summary>
        /// <param name="compoundProduct">Игровое комбо</param>
        /// <param name="mod">Данные модификатора комбо</param>
        /// <param name="position">Позиция модификатора в запросе создания комбо</param>
        /// <param name="modifierProduct">Продукт модификатора</param>
        /// <param name="parentGroup">Группа-владелец модификатора</param>
        /// <returns></returns>
        private CommandHandleResult ValidateCompoundCommonModifier(IProduct compoundProduct, OrderCreateModifier mod, string position,
                                        out IProduct modifierProduct, out IProductGroup parentGroup)
        {
            // The same steps as ValidateMod, except that the group is looked up among the
            // template's common modifiers instead of the product's own.
            modifierProduct = null;
            parentGroup = null;

            if (mod == null) return new CommandHandleResult
            {
                errorCode = "INVALID_INPUT",
                description = $"CrmId: {crmId}. {position}: modifier is null"
            };

            var modAmountAndPriceValidateResult = ValidateModAmountAndPrice(mod, position);
            if (modAmountAndPriceValidateResult != null) return modAmountAndPriceValidateResult;

            // TryGetProduct turns lookup exceptions into null, which is reported as
            // PRODUCT_NOT_FOUND.
            modifierProduct = TryGetProduct(mod.productId);
            if (modifierProduct == null)
                return new CommandHandleResult
                {
                    errorCode = "PRODUCT_NOT_FOUND",
                    description = $"CrmId: {crmId}. {position}: product not found"
                };

            return ValidateCompoundCommonModifierGroup(compoundProduct, mod.productId, mod.productGroupId, position, out parentGroup);
        }

        /// <summary>
        /// Проверить, что продукт является общим модификатором игрового комбо, и определить его группу
        /// </summary>
        /// <param name="compoundProduct">Игровое комбо</param>
        /// <param name="modifierProductId">ID модификатора</param>
        /// <param name="specifiedGroupId">ID группы, указанный в запросе</param>
        /// <param name="position">Позиция (для сообщений об ошибках)</param>
        /// <param name="productGroup">Группа-владелец модификатора</param>
        /// <returns></returns>
        private CommandHandleResult ValidateCompoundCommonModifierGroup(IProduct compoundProduct, Guid modifierProductId,
                Guid? specifiedGroupId, string position, out IProductGroup productGroup)
        {
            productGroup = null;

            // Common modifiers exist only through a compound item template, so a compound product
            // without one rejects every common modifier.
            var itemTemplate = compoundProduct?.Template;
            if (itemTemplate == null)
            {
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. {position}: product '{compoundProduct?.Id}' has no compound item template, common modifiers are not available"
                };
            }

            // Used only to name the owner in the error message.
            var modifierOwnerDescription =
                $"compound item template '{itemTemplate.Id}' of product '{compoundProduct.Id}'";

            // A null list from the template counts as no available modifiers, for simple modifiers
            // and groups alike.
            var isSimpleModifierAvailable = itemTemplate.GetCommonSimpleModifiers()?
                .Any(x => x.Product.Id == modifierProductId) ?? false;

            // Keeps only the groups that contain the modifier product; how many remain decides
            // whether the request must name a group.
            var availableGroups = itemTemplate.GetCommonGroupModifiers()?
                .Where(group => group.Items.Any(item => item.Product.Id == modifierProductId))
                .ToList() ?? new List<IGroupModifier>();

            return ResolveModifierGroup(
                modifierProductId,
                isSimpleModifierAvailable,
                availableGroups,
                specifiedGroupId,
                position,
                modifierOwnerDescription,
                out productGroup);
        }

        /// <summary>
        /// Добавление общего модификатора к комбо
        /// </summary>
        /// <param name="session">Сессия</param>
        /// <param name="order">Заказ</param>
        /// <param name="compoundProduct">Игровое комбо</param>
        /// <param name="compoundItem">Комбо в заказе</param>
        /// <param name="mod">Данные модификатора</param>
        /// <param name="position">Позиция модификатора в запросе создания комбо</param>
        /// <returns></returns>
        private CommandHandleResult AddCompoundCommonModifier(IEditSession session, IOrderStub order, IProduct compoundProduct,
            IOrderCompoundItemStub compoundItem, OrderCreateModifier mod, string position)
        {
            var validationResult = ValidateCompoundCommonModifier(compoundProduct, mod, position, out var modifierProduct, out var parentGroup);
            if (validationResult != null) return validationResult;

            // Staged on the compound item itself, after validation has resolved the product and
            // its group, which is null for a simple modifier.
            session.AddOrderModifierItem(mod.amount, modifierProduct, parentGroup, order, compoundItem, price: mod.price);

            return null;
        }

        /// <summary>
        /// Синхронизация блюд/комбо заказа с запросом.
        /// У позиции в запросе ID присутсвтует - позиция изменяется, её нет – добавляется, есть лишняя – удаляется.
        /// У изменяемых позиций сперва синхронизируются модификаторы, затем количество.
        /// </summary>
        private CommandHandleResult SyncOrderItems(IEditSession session, IOrder existOrder, OrderCreateRequest request, IOrderGuestItemStub guest)
        {
            if (ReplaceFullOrder) return FullReplaceOrderItems(session, existOrder, request, guest);
            return SyncOrderItemsInPlace(session, existOrder, request, guest);
        }

        /// <summary>
        /// Синхронизация блюд/комбо заказа с запросом на месте
        /// </summary>
        /// <param name="session">Сессия</param>
        /// <param name="existOrder">Заказ</param>
        /// <param name="request">Запрос</param>
        /// <param name="guest">Гость заказа</param>
        /// <returns></returns>
        private CommandHandleResult SyncOrderItemsInPlace(IEditSession session, IOrder existOrder, OrderCreateRequest request, IOrderGuestItemStub guest)
        {
            // The same building and duplicate checks as for a new order, but here positionIds
            // refer to items already in the order.
            var buildItemRequestsResult = BuildItemRequests(request.items, out var itemRequests);
            if (buildItemRequestsResult != null) return buildItemRequestsResult;

            // Дубликаты
            var duplicatePositionIdsValidationResult = ValidateDuplicatePositionIds(itemRequests);
            if (duplicatePositionIdsValidationResult != null) return duplicatePositionIdsValidationResult;

            // Позиция и модификаторы из запроса, указанные через нативный positionId, должны существовать в заказе
            var existingItems = existOrder.Items.Where(i => !i.Deleted).ToList();
            // Deleted items are ignored throughout. Every positionId in the request, for items and
            // for their modifiers, must match a live item or modifier; otherwise
            // POSITION_NOT_FOUND is returned together with the current order.
            var requestPositionIdsValidationResult = ValidateRequestPositionIds(itemRequests, existOrder, existingItems);
            if (requestPositionIdsValidationResult != null) return requestPositionIdsValidationResult;

            // Index of live items by ID, used to pair request items with order items.
            var existingItemsByPositionId = new Dictionary<Guid, IOrderRootItem>();
            foreach (var item in existingItems)
            {
                existingItemsByPositionId[item.Id] = item;
            }

            // Request items that point at printed items, or at items that are neither product nor
            // compound, skip the stop-list check. Unchanged printed items stay as they are, and
            // changed ones are rejected below anyway.
            var stopListValidationResult = ValidateStopList(itemRequests
                .Where(r => !IsUnmodifiedExistingItem(r, existingItemsByPositionId)).ToList());
            if (stopListValidationResult != null) return stopListValidationResult;

            // IDs of order items matched by the request; the cleanup loop deletes every live item
            // outside this set.
            var retainedPositionIds = new HashSet<Guid>();

            // Синхронизация позиции и модификаторов в существующих позициях заказа
            foreach (var itemRequest in itemRequests)
            {
                var itemIndex = itemRequest.ItemIndex;

                IOrderRootItem existingItem = null;
                // An item without a positionId, or whose ID does not match, is added as new.
                if (itemRequest.PositionId.HasValue) existingItemsByPositionId.TryGetValue(itemRequest.PositionId.Value, out existingItem);
                if (existingItem == null)
                {
                    // Нет в заказе :: добавить
                    if (itemRequest.PositionId.HasValue)
                    {
                        _logger.Warn(
                            $"CrmId: {crmId}. Items[{itemIndex}]: item with positionId {itemRequest.PositionId.Value} not found in order {existOrder.Id}, adding as new item",
                            null, nameof(SyncOrderItemsInPlace));
                    }

                    // New items get a new ID rather than the request's positionId.
                    var addResult = AddOrderItemByType(session, existOrder, guest, itemRequest, null);
                    if (addResult != null) return addResult;
                    continue;
                }

                // Recorded before any branch, so the cleanup loop never deletes a matched item,
                // including one replaced just below.
                retainedPositionIds.Add(existingItem.Id);

                // A printed item may only be passed unchanged. Any difference returns
                // PRINTING_ITEMS_EDIT_FORBIDDEN, and nothing in the session is submitted.
                if (existingItem.PrintTime != null)
                {
                    if (!IsPrintedItemChanged(existingItem, itemRequest, out var printedReason))
                        continue; // распечатанная позиция без изменений, ничего не делаем

                    // Распечатанную позицию нельзя удалить / создать заново / изменить
                    return PrintingItemsEditForbidden(existOrder, existingItem, itemIndex, printedReason);
                }

                // Тип позиции изменился: блюдо <-> комбо - нельзя изменить на месте: удалить и создать заново
                if (existingItem is IOrderProductItem existingProduct)
                {
                    // Product to compound needs a replacement; product to product is edited in
                    // place by UpdateOrderItem.
                    if (itemRequest.IsCompound)
                    {
                        var replaceResult = ReplaceItemWithRequestType(session, existOrder, guest, existingProduct, itemRequest, CompoundItemType);
                        if (replaceResult != null) return replaceResult;
                        continue;
                    }

                    var updateResult = UpdateOrderItem(session, existOrder, existingProduct, itemRequest, guest);
                    if (updateResult != null) return updateResult;
                    continue;
                }

                // Existing compound items are always deleted and rebuilt from the request, even
                // when the request repeats the same data, because compounds have no in-place
                // update path here.
                if (existingItem is IOrderCompoundItem)
                {
                    var replaceResult = ReplaceItemWithRequestType(session, existOrder, guest, existingItem, itemRequest, itemRequest.IsCompound ? CompoundItemType : ProductItemType);
                    if (replaceResult != null) return replaceResult;
                    continue;
                }

                // Блюда в составе комбо в рамках плагина изменить нельзя: оставляем как есть
                _logger.Warn($"CrmId: {crmId}. Item {existingItem.Id} is of type {existingItem.GetType().Name} and can not be edited, keeping it unchanged",
                    null, nameof(SyncOrderItemsInPlace));
            }

            // Удалить позиции, которых не было в запросе
            foreach (var existingItem in existingItems)
            {
                // Example: live items A, B (printed) and C, and a request holding A plus one new
                // item. A is synced and the new item added; then B, printed but not passed, makes
                // the edit fail with PRINTING_ITEMS_EDIT_FORBIDDEN.
                if (retainedPositionIds.Contains(existingItem.Id)) continue;

                if (existingItem.PrintTime != null)
                {
                    // Распечатанную позицию нельзя удалить / создать заново / изменить
                    return PrintingItemsEditForbidden(existOrder, existingItem, null, "not passed in the request");
                }

                // Items that are neither product nor compound are kept even when the request omits
                // them.
                if (!IsManagedItem(existingItem))
                {
                    _logger.Warn($"CrmId: {crmId}. Item {existingItem.Id} is of type {existingItem.GetType().Name} and can not be deleted, keeping it unchanged",
                        null, nameof(SyncOrderItemsInPlace));
                    continue;
                }

                _logger.InfoOrder($"Delete item {existingItem.Id}", existOrder, nameof(SyncOrderItemsInPlace));
                // The deletion is staged in the session like every other change.
                session.DeleteOrderItem(existOrder, existingItem);
            }

            return null;
        }

        /// <summary>
        /// Полная замена позиций заказа на позиции из запроса.
        /// Если в заказе есть распечатанные позиции, замена не выполняется.
        /// Позиции, не являющиеся блюдом или комбо, остаются без изменений.
        /// </summary>
        /// <param name="session">Сессия</param>
        /// <param name="existOrder">Заказ</param>
        /// <param name="request">Запрос</param>
        /// <param name="guest">Гость заказа</param>
        /// <returns></returns>
        private CommandHandleResult FullReplaceOrderItems(IEditSession session, IOrder existOrder, OrderCreateRequest request, IOrderGuestItemStub guest)
        {
            // Only the presence of items is checked up front; the full item checks run in
            // AddOrderItems.
            var itemsValidationResult = ValidateItems(request.items);
            if (itemsValidationResult != null) return itemsValidationResult;

            // This list holds every live item; IsManagedItem filters it below.
            var existingManagedItems = existOrder.Items.Where(i => !i.Deleted).ToList();

            // Напечатанную позицию удалить нельзя
            var printedItem = existingManagedItems.Where(IsManagedItem)
                .FirstOrDefault(i => i.PrintTime != null);

            // A single printed product or compound item blocks the whole replacement before
            // anything is deleted.
            if (printedItem != null)
                return PrintingItemsEditForbidden(existOrder, printedItem, null, "full order replacement is not supported for orders with printed items");

            foreach (var item in existingManagedItems)
            {
                if (!IsManagedItem(item))
                {
                    _logger.Warn($"CrmId: {crmId}. Item {item.Id} is of type {item.GetType().Name} and can not be deleted, keeping it unchanged",
                        null, nameof(FullReplaceOrderItems));
                    continue;
                }

                _logger.InfoOrder($"Delete item {item.Id}", existOrder, nameof(FullReplaceOrderItems));
                session.DeleteOrderItem(existOrder, item);
            }

            // Items are added again with new IDs because reuseRequestIds is false, so request
            // positionIds are ignored here.
            return AddOrderItems(session, existOrder, guest, request.items, false);
        }

        /// <summary>
        /// Позиция заказа, указанная в запросе через нативный positionId, не найдена в заказе
        /// </summary>
        private CommandHandleResult PositionNotFound(IOrder existOrder, string position)
        {
            // The position text names the field and its value, so the message reads like
            // "Items[1].positionId '<id>' not found in order <order id>". The current order is
            // attached as data.
            var message = $"CrmId: {crmId}. {position} not found in order {existOrder.Id}";

            _logger.Error(message, null, nameof(PositionNotFound));
            return new CommandHandleResult
            {
                success = false,
                errorCode = "POSITION_NOT_FOUND",
                description = message,
                data = OrderConverter.ConvertToOrder(existOrder, null, pendingPrepayManager)
            };
        }

        /// <summary>
        /// Позиции (и их модификаторы) заказа, указанные в запросе через нативный positionId, должны существовать в заказе
        /// </summary>
        private CommandHandleResult ValidateRequestPositionIds(List<OrderItemRequest> itemRequests, IOrder existOrder,
            List<IOrderRootItem> existingItems)
        {
            // Builds its own index of live items by ID.
            var existingItemsByPositionId = new Dictionary<Guid, IOrderRootItem>();
            foreach (var item in existingItems)
            {
                existingItemsByPositionId[item.Id] = item;
            }

            foreach (var itemRequest in itemRequests)
            {
                // An unknown item positionId fails first; modifiers are then checked against that
                // item.
                if (itemRequest.PositionId.HasValue && !existingItemsByPositionId.ContainsKey(itemRequest.PositionId.Value))
                {
                    return PositionNotFound(existOrder, $"Items[{itemRequest.ItemIndex}].positionId '{itemRequest.PositionId.Value}'");
                }

                // A request item without a positionId has no existing item, so any modifier
                // positionId it carries is reported as not found.
                var existingItem = itemRequest.PositionId.HasValue ? existingItemsByPositionId[itemRequest.PositionId.Value] : null;

                if (itemRequest.IsCompound)
                {
                    var compound = itemRequest.Compound;
                    // Common and component modifiers are all checked against the combined modifier
                    // IDs of the compound item.
                    var commonModifiersValidationResult = ValidateRequestModifiers(compound.CommonModifiers, existingItem, compound.CommonModifiersPath, existOrder);
                    if (commonModifiersValidationResult != null) return commonModifiersValidationResult;

                    foreach (var component in compound.Components)
                    {
                        var componentModifiersValidationResult = ValidateRequestModifiers(component.Modifiers, existingItem, component.ModifiersPath, existOrder);
                        if (componentModifiersValidationResult != null) return componentModifiersValidationResult;
                    }
                    continue;
                }

                var modifiersValidationResult = ValidateRequestModifiers(itemRequest.Item.modifiers, existingItem, ItemModifiersPath(itemRequest.ItemIndex), existOrder);
                if (modifiersValidationResult != null) return modifiersValidationResult;
            }

            return null;
        }

        /// <summary>
        /// Модификаторы из запроса, указанные через нативный positionId, должны существовать в заказе
        /// </summary>
        /// <param name="modifiers">Модификаторы из запроса. Номенклатурные модификаторы (без positionId) пропускаются</param>
        /// <param name="existingItem">Существующая позиция заказа. Null, если заказ создается (модификаторов ещё нет)</param>
        /// <param name="modifiersPath">Путь в запросе</param>
        /// <param name="existOrder">Заказ</param>
        private CommandHandleResult ValidateRequestModifiers(List<OrderCreateModifier> modifiers, IOrderRootItem existingItem,
            string modifiersPath, IOrder existOrder)
        {
            // A null list has nothing to check.
            if (modifiers == null) return null;

            var existingModifierIds = existingItem == null ? null : GetPositionModifierIds(existingItem);

            for (int i = 0; i < modifiers.Count; i++)
            {
                var mod = modifiers[i];
                // Null entries and modifiers without a positionId are skipped here; ValidateMod
                // reports null entries later.
                if (mod == null || !mod.positionId.HasValue) continue;

                // Example: an item with live modifiers m1 and m2 accepts positionIds m1 and m2.
                // Any other ID, or any ID at all when existingItem is null, returns
                // POSITION_NOT_FOUND for that index.
                if (existingModifierIds != null && existingModifierIds.Contains(mod.positionId.Value)) continue;

                return PositionNotFound(existOrder, $"{modifiersPath}[{i}].positionId '{mod.positionId.Value}'");
            }

            return null;
        }

        /// <summary>
        /// Собрать ID всех модификаторов (включая модификаторы компонентов комбо)
        /// </summary>
        private static HashSet<Guid> GetPositionModifierIds(IOrderRootItem item)
        {
            // Only live modifiers are collected; for items that are neither product nor compound
            // the set stays empty.
            var ids = new HashSet<Guid>();
            if (item is IOrderProductItem productItem)
            {
                foreach (var mod in productItem.AssignedModifiers)
                {
                    if (!mod.Deleted) ids.Add(mod.Id);
                }
                return ids;
            }
            if (item is IOrderCompoundItem compoundItem)
            {
                // For compounds the set joins common, primary and secondary component modifiers,
                // which are already filtered for deletion.
                foreach (var mod in GetCompoundItemModifiers(compoundItem))
                {
                    ids.Add(mod.Id);
                }
            }
            return ids;
        }

        private CommandHandleResult AddOrderItem(IEditSession session, IOrderStub order, IOrderGuestItemStub guest,
            OrderCreateItem item, int itemIndex, Guid? positionId)
        {
            // Validates fields, product and size; an unknown product or size stops the add with an
            // error.
            var validationResult = ValidateItem(item, itemIndex, out var product, out var productSize);
            if (validationResult != null) return validationResult;

            // The request price, which may be null, goes to the session together with the size and
            // the same course used for compounds.
            var orderItem = positionId.HasValue
                ? session.AddOrderProductItem(positionId.Value, item.amount, product, order, guest, productSize, OrderItemCourse.AllSamePriority, item.price)
                : session.AddOrderProductItem(item.amount, product, order, guest, productSize, OrderItemCourse.AllSamePriority, item.price);

            if (!string.IsNullOrEmpty(item.comment))
                session.ChangeOrderItemComment(item.comment, order, orderItem);

            // A missing list means no modifiers. Each modifier is validated and added in request
            // order, and the first failure ends the add.
            var modifiers = item.modifiers ?? new List<OrderCreateModifier>();

            for (int i = 0; i < modifiers.Count; i++)
            {
                var addModifierResult = AddOrderModifier(
                    session, order, orderItem, modifiers[i], product, itemIndex, i);
                if (addModifierResult != null) return addModifierResult;
            }

            return null;
        }

        private CommandHandleResult AddOrderModifier(IEditSession session, IOrderStub order, IOrderProductItemStub orderItem,
            OrderCreateModifier mod, IProduct parentProduct, int itemIndex, int modIndex)
        {
            // For a modifier that is not on a compound component, the group is looked up among the
            // product's own modifiers.
            var validationResult = ValidateMod(mod, parentProduct, ItemModifierPosition(itemIndex, modIndex), out var modifierProduct, out var parentGroup);

            if (validationResult != null) return validationResult;

            session.AddOrderModifierItem(mod.amount, modifierProduct, parentGroup, order, orderItem, price: mod.price);

            return null;
        }

        /// <summary>
        /// Изменилась ли распечатанная позиция по сравнению с запросом: тип, состав, количество, комментарий или модификаторы
        /// </summary>
        private static bool IsPrintedItemChanged(IOrderRootItem existingItem, OrderItemRequest request, out string reason)
        {
            // reason is set only when true is returned, and it goes into the
            // PRINTING_ITEMS_EDIT_FORBIDDEN message.
            reason = null;

            if (request.IsCompound)
            {
                if (!(existingItem is IOrderCompoundItem compoundItem))
                {
                    reason = "type changed (" + existingItem.GetType().Name + " -> Compound)";
                    return true;
                }

                var compound = request.Compound;
                // Compound checks run in order: compound product or size, components, amount,
                // comment, then modifiers. The first difference found is the reported reason.
                reason = GetCompoundProductRecreateReason(compoundItem, compound);
                if (reason != null) return true;

                reason = GetCompoundItemRecreateReason(compoundItem, compound);
                if (reason != null) return true;

                if (compoundItem.Amount != compound.Amount)
                {
                    reason = $"amount changed ({compoundItem.Amount} -> {compound.Amount})";
                    return true;
                }

                var existingCompoundComment = compoundItem.Comment == null || compoundItem.Comment.Deleted
                    ? null
                    : compoundItem.Comment.Comment;

                // An empty or missing request comment is not a change; only a different non-empty
                // text counts. The same rule applies to products below.
                if (!string.IsNullOrEmpty(compound.Comment) && existingCompoundComment != compound.Comment)
                {
                    reason = "comment changed";
                    return true;
                }

                if (AreCompoundItemModifiersChanged(compoundItem, compound))
                {
                    reason = "modifiers changed";
                    return true;
                }

                return false;
            }

            // A product request against an existing compound is a type change.
            if (existingItem is IOrderCompoundItem)
            {
                reason = "type changed (" + existingItem.GetType().Name + " -> Product)";
                return true;
            }

            // Other item kinds count as unchanged, so a printed item of another kind that is
            // passed in the request is left alone.
            if (!(existingItem is IOrderProductItem productItem))
                return false; // не блюдо и не комбо - не трогаем

            var item = request.Item;
            // Product, size (if given) and price (if given) are compared first, then amount,
            // comment and modifiers.
            reason = GetItemRecreateReason(productItem, item);
            if (reason != null) return true;

            if (productItem.Amount != item.amount)
            {
                reason = $"amount changed ({productItem.Amount} -> {item.amount})";
                return true;
            }

            var existingComment = productItem.Comment == null || productItem.Comment.Deleted
                ? null
                : productItem.Comment.Comment;

            if (!string.IsNullOrEmpty(item.comment) && existingComment != item.comment)
            {
                reason = "comment changed";
                return true;
            }

            // Modifiers passed without a positionId count as changed, so a printed item can only
            // be sent again with the IDs of its live modifiers.
            if (AreItemModifiersChanged(productItem, item))
            {
                reason = "modifiers changed";
                return true;
            }

            return false;
        }

        /// <summary>
        /// Изменились модификаторы комбо (общие и компонентов комбо). Анологичная
        /// проверка для блюд: AreItemModifiersChanged.
        /// </summary>
        private static bool AreCompoundItemModifiersChanged(IOrderCompoundItem existingItem, CompoundItemRequest compound)
        {
            // All request modifiers are flattened into one list, common modifiers first and then
            // each component's, and compared with the flattened live modifiers of the order item.
            var requestModifiers = new List<OrderCreateModifier>();
            if (compound.CommonModifiers != null) requestModifiers.AddRange(compound.CommonModifiers);
            foreach (var component in compound.Components)
            {
                if (component.Modifiers != null) requestModifiers.AddRange(component.Modifiers);
            }

            return AreModifiersChanged(GetCompoundItemModifiers(existingItem), requestModifiers);
        }

        /// <summary>
        /// Все неудалённые модификаторы комбо (общие и компонентов комбо)
        /// </summary>
        private static List<IOrderModifierItem> GetCompoundItemModifiers(IOrderCompoundItem item)
        {
            var modifiers = new List<IOrderModifierItem>();

            // Deleted modifiers are left out of every part, and a missing component contributes
            // nothing.
            foreach (var mod in item.CommonModifiers)
            {
                if (!mod.Deleted) modifiers.Add(mod);
            }

            if (item.PrimaryComponent != null)
            {
                foreach (var mod in item.PrimaryComponent.Modifiers)
                {
                    if (!mod.Deleted) modifiers.Add(mod);
                }
            }

            if (item.SecondaryComponent != null)
            {
                foreach (var mod in item.SecondaryComponent.Modifiers)
                {
                    if (!mod.Deleted) modifiers.Add(mod);
                }
            }

            return modifiers;
        }

        /// <summary>
        /// Изменилось ли комбо так, что его надо удалять и создавать заново: состав, цены компонентов, размер блюда и игровое комбо
        /// </summary>
        private static string GetCompoundItemRecreateReason(IOrderCompoundItem existingItem, CompoundItemRequest compound)
        {
            // Reasons are plain text for the error message; null means the components match.
            if (existingItem.PrimaryComponent == null) return "primary component removed";

            var primary = compound.PrimaryComponent;
            if (primary == null) return "primary component is not passed";

            if (existingItem.PrimaryComponent.Product.Id != primary.ProductId) return "primary component product changed";
            // A null request price means the price is not compared.
            if (primary.Price != null && existingItem.PrimaryComponent.Price != primary.Price.Value) return "primary component price changed";

            var secondary = compound.SecondaryComponent;
            // Adding or removing the secondary component counts as a change.
            if (existingItem.SecondaryComponent == null && secondary != null) return "secondary component added";
            if (existingItem.SecondaryComponent != null && secondary == null) return "secondary component removed";

            if (secondary != null)
            {
                if (existingItem.SecondaryComponent.Product.Id != secondary.ProductId) return "secondary component product changed";
                if (secondary.Price != null && existingItem.SecondaryComponent.Price != secondary.Price.Value) return "secondary component price changed";
            }

            return null;
        }

        /// <summary>
        /// Изменилось ли игровое комбо (через шаблон блюда) или размер блюда
        /// </summary>
        private static string GetCompoundProductRecreateReason(IOrderCompoundItem existingItem, CompoundItemRequest compound)
        {
            // The compound product is compared through its template, so a different product with
            // the same template is not a change. A product that cannot be loaded is not compared.
            if (compound.ProductId.HasValue && compound.ProductId.Value != Guid.Empty)
            {
                var product = TryGetProduct(compound.ProductId.Value);
                if (product != null && product.Template?.Id != existingItem.Template?.Id)
                    return "compound product changed";
            }

            // Size is compared only when the request gives one. Size?.Id is null for an item
            // without a size, so any requested size then counts as different.
            if (compound.ProductSizeId.HasValue && existingItem.Size?.Id != compound.ProductSizeId.Value)
                return "size changed";

            return null;
        }

        /// <summary>
        /// Распечатанную позицию нельзя редактировать
        /// </summary>
        private CommandHandleResult PrintingItemsEditForbidden(IOrder existOrder, IOrderRootItem existingItem, int? itemIndex, string reason)
        {
            // itemIndex is null when the printed item was missing from the request, so the message
            // then has no Items prefix.
            var position = itemIndex.HasValue ? $"Items[{itemIndex.Value}]: " : string.Empty;
            var message = $"CrmId: {crmId}. {position}printed item {existingItem.Id} can not be changed ({reason})";

            _logger.ErrorOrder(message, existOrder, nameof(PrintingItemsEditForbidden));

            return new CommandHandleResult
            {
                success = false,
                errorCode = "PRINTING_ITEMS_EDIT_FORBIDDEN",
                description = message,
                data = OrderConverter.ConvertToOrder(existOrder, null, pendingPrepayManager)
            };
        }

        /// <summary>
        /// Проверка модификаторов на изменения
        /// </summary>
        /// <param name="existingItem">Позиция в заказе</param>
        /// <param name="item">Позиция из запроса</param>
        /// <returns></returns>
        private static bool AreItemModifiersChanged(IOrderProductItem existingItem, OrderCreateItem item)
        {
            // Deleted modifiers are excluded, and a null request list is treated as empty before
            // comparing.
            var existingModifiers = existingItem.AssignedModifiers.Where(m => !m.Deleted).ToList();
            var requestModifiers = item.modifiers ?? new List<OrderCreateModifier>();
            return AreModifiersChanged(existingModifiers, requestModifiers);
        }

        /// <summary>
        /// Проверка списков модификаторов на изменения.
        /// Модификаторы без positionId (номенклатурные) считаются измененными
        /// </summary>
        private static bool AreModifiersChanged(List<IOrderModifierItem> existingModifiers, List<OrderCreateModifier> requestModifiers)
        {
            // Any difference in count is a change. Example: a live modifier m1 with amount 1
            // against a request of {positionId m1, amount 2} has equal counts but a different
            // amount, so the result is true.
            if (existingModifiers.Count != requestModifiers.Count) return true;

            var existingModifiersById = new Dictionary<Guid, IOrderModifierItem>();
            foreach (var existingModifier in existingModifiers)
            {
                existingModifiersById[existingModifier.Id] = existingModifier;
            }

            foreach (var mod in requestModifiers)
            {
                // Every request modifier must name a live modifier by positionId; catalog
                // modifiers without one always count as a change.
                if (!mod.positionId.HasValue
                    || !existingModifiersById.TryGetValue(mod.positionId.Value, out var existingModifier))
                {
                    return true;
                }

                if (existingModifier.Product.Id != mod.productId) return true;
                if (existingModifier.Amount != mod.amount) return true;
                // Product and amount must match exactly; price is compared only when the request
                // gives it.
                if (mod.price != null && existingModifier.Price != mod.price.Value) return true;
            }

            return false;
        }

        /// <summary>
        /// Синхронизация позиции и модификаторов в существующей позиции заказа
        /// </summary>
        private CommandHandleResult UpdateOrderItem(IEditSession session, IOrder existOrder, IOrderProductItem existingItem,
            OrderItemRequest request, IOrderGuestItemStub guest)
        {
            var item = request.Item;
            var itemIndex = request.ItemIndex;

            // Validates fields, product and size first; a failure returns before anything is
            // staged for this item.
            var validationResult = ValidateItem(item, itemIndex, out var product, out var productSize);
            if (validationResult != null) return validationResult;

            // Несовпадения, при которых позицию нужно удалить и создать заново
            var recreateReason = GetItemRecreateReason(existingItem, item);

            // The amount is changed in place only when no recreation is needed. If the session
            // rejects the change, the item is recreated instead.
            if (recreateReason == null && existingItem.Amount != item.amount)
            {
                try
                {
                    _logger.InfoOrder($"Change item {existingItem.Id} amount to {item.amount}", existOrder, nameof(UpdateOrderItem));
                    session.ChangeOrderCookingItemAmount(item.amount, existingItem, existOrder);
                }
                catch (Exception exc)
                {
                    _logger.Error($"Error while changing amount of item {existingItem.Id}, item will be recreated", exc, nameof(UpdateOrderItem));
                    recreateReason = "amount change failed";
                }
            }

            // Recreation deletes the item and adds it again from the request with a new ID,
            // modifiers included; the in-place comment and modifier sync below is then skipped.
            if (recreateReason != null)
            {
                _logger.InfoOrder($"Recreate item {existingItem.Id} ({recreateReason})", existOrder, nameof(UpdateOrderItem));
                session.DeleteOrderItem(existOrder, existingItem);
                return AddOrderItem(session, existOrder, guest, item, itemIndex, null);
            }

            var existingComment = existingItem.Comment == null || existingItem.Comment.Deleted
                ? null
                : existingItem.Comment.Comment;

            // An omitted comment keeps the existing one, so comments are never cleared here.
            if (!string.IsNullOrEmpty(item.comment) && existingComment != item.comment)
            {
                _logger.InfoOrder($"Change item {existingItem.Id} comment", existOrder, nameof(UpdateOrderItem));
                session.ChangeOrderItemComment(item.comment, existOrder, existingItem);
            }

            // Modifiers are synced last, against the product loaded by ValidateItem.
            return SyncOrderModifiers(session, existOrder, existingItem, item, product, itemIndex);
        }

        /// <summary>
        /// Синхронизация модификаторов позиции: с positionId существует - обновить, нет - добавить заново
        /// </summary>
        private CommandHandleResult SyncOrderModifiers(IEditSession session, IOrder existOrder, IOrderProductItem existingItem,
            OrderCreateItem item, IProduct product, int itemIndex)
        {
            // Index of live modifiers by ID. A matched entry is removed, so a positionId repeated
            // in the request does not match twice.
            var existingModifiers = existingItem.AssignedModifiers.Where(m => !m.Deleted).ToList();
            var existingModifiersById = new Dictionary<Guid, IOrderModifierItem>();
            foreach (var existingModifier in existingModifiers)
            {
                existingModifiersById[existingModifier.Id] = existingModifier;
            }

            // IDs that stay on the item, including ones recreated below; the cleanup loop deletes
            // the rest.
            var retainedModifierIds = new HashSet<Guid>();
            var requestModifiers = item.modifiers ?? new List<OrderCreateModifier>();

            for (int i = 0; i < requestModifiers.Count; i++)
            {
                var mod = requestModifiers[i];

                // Every request modifier is validated, including those that end up unchanged, so
                // that its resolved group can be compared.
                var modValidationResult = ValidateMod(mod, product, ItemModifierPosition(itemIndex, i), out var modifierProduct, out var parentGroup);
                if (modValidationResult != null) return modValidationResult;

                IOrderModifierItem existingModifier = null;
                // Example: live m1 and m2, and a request of [{positionId m1, same data}, {no
                // positionId, product x}]. m1 is kept, x is added as new, and the cleanup loop
                // deletes m2.
                if (mod.positionId.HasValue && existingModifiersById.TryGetValue(mod.positionId.Value, out existingModifier))
                {
                    retainedModifierIds.Add(mod.positionId.Value);
                    existingModifiersById.Remove(mod.positionId.Value);

                    // A different product, group or given price forces delete and add; an amount
                    // difference alone is changed in place.
                    var recreateReason = GetModifierRecreateReason(existingModifier, mod, parentGroup);
                    if (recreateReason == null && existingModifier.Amount != mod.amount)
                    {
                        try
                        {
                            _logger.InfoOrder($"Change modifier {existingModifier.Id} amount to {mod.amount}", existOrder, nameof(SyncOrderModifiers));
                            session.ChangeOrderModifierItemAmount(mod.amount, existOrder, existingItem, existingModifier);
                        }
                        catch (Exception exc)
                        {
                            _logger.Error($"Error while changing amount of modifier {existingModifier.Id}, modifier will be recreated", exc, nameof(SyncOrderModifiers));
                            recreateReason = "amount change failed";
                        }
                    }

                    // Unchanged or successfully updated modifiers stop here. Otherwise the old
                    // modifier is deleted, and the add below recreates it with a new ID.
                    if (recreateReason == null) continue;

                    _logger.InfoOrder($"Recreate modifier {existingModifier.Id} ({recreateReason})", existOrder, nameof(SyncOrderModifiers));
                    session.DeleteOrderModifierItem(existOrder, existingItem, existingModifier);
                }
                else if (mod.positionId.HasValue)
                {
                    // An unmatched positionId, including one repeated in the request, is added as
                    // a new modifier.
                    _logger.Warn(
                        $"CrmId: {crmId}. Modifiers[{i}] of item {existingItem.Id}: modifier with positionId {mod.positionId.Value} not found, adding as new modifier",
                        null, nameof(SyncOrderModifiers));
                }

                var addModifierResult = AddOrderModifier(session, existOrder, existingItem, mod, product, itemIndex, i);
                if (addModifierResult != null) return addModifierResult;
            }

            // Модификаторы, которых нет в запросе - удалить
            foreach (var existingModifier in existingModifiers)
            {
                // Modifiers not named by positionId in the request are deleted. A recreated
                // modifier's old ID is in the retained set, so it is not deleted twice.
                if (retainedModifierIds.Contains(existingModifier.Id)) continue;

                _logger.InfoOrder($"Delete modifier {existingModifier.Id} of item {existingItem.Id}", existOrder, nameof(SyncOrderModifiers));
                session.DeleteOrderModifierItem(existOrder, existingItem, existingModifier);
            }

            return null;
        }

        /// <summary>
        /// Изменилась ли существующая позиция так, что её нужно удалить и создать заново:
        /// другое блюдо / размер / цена блюда изменились
        /// </summary>
        private static string GetItemRecreateReason(IOrderProductItem existingItem, OrderCreateItem item)
        {
            // Only the product is always compared. Size and price count only when the request
            // gives them, so omitting them keeps the item.
            if (existingItem.Product.Id != item.productId) return "product changed";

            if (item.productSizeId.HasValue && existingItem.Size?.Id != item.productSizeId.Value)
                return "size changed";

            if (item.price != null && existingItem.Price != item.price.Value)
                return "price changed";

            return null;
        }

        /// <summary>
        /// Изменился ли существующий модификатор так, что его нужно удалить и создать заново:
        /// другой модификатор / группа модификаторов / цена модификатора изменились
        /// </summary>
        private static string GetModifierRecreateReason(IOrderModifierItem existingModifier, OrderCreateModifier mod, IProductGroup parentGroup)
        {
            if (existingModifier.Product.Id != mod.productId) return "product changed";
            // Groups are compared by ID, with null for a simple modifier, so moving from no group
            // to a group, or between groups, forces recreation.
            if (existingModifier.ProductGroup?.Id != parentGroup?.Id) return "modifier group changed";
            if (mod.price != null && existingModifier.Price != mod.price.Value) return "price changed";

            return null;
        }

        /// <summary>
        /// Базовая проверка корректности данных запроса
        /// </summary>
        /// <param name="request">Данные запроса</param>
        /// <returns></returns>
        private CommandHandleResult BaseValidateOrderRequest(OrderCreateRequest request)
        {
            // Request-level checks only; item checks come later, in BuildItemRequests.
            if (request == null)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Request is null"
                };

            // A null externalNumber or comment passes. The limits are 50 and 255 characters, so,
            // for example, a 51-character number is rejected.
            if (request.externalNumber?.Length > 50)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. ExternalNumber is longer than 50 symbols"
                };

            if (request.comment?.Length > 255)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Comment is longer than 255 symbols"
                };

            return null;
        }

        /// <summary>
        /// Валидация и загрузка столиков
        /// </summary>
        /// <param name="tableIds">ID столиков</param>
        /// <param name="tables">Столики</param>
        /// <returns></returns>
        private CommandHandleResult ValidateTables(List<Guid> tableIds, out List<ITable> tables)
        {
            // tables is always non-null, and no IDs means an order without tables.
            tables = new List<ITable>();
            if (tableIds == null || tableIds.Count == 0)
                return null;

            for (int i = 0; i < tableIds.Count; i++)
            {
                // The first unknown ID stops the check and is reported by its index as "Table[i]".
                var table = PluginContext.Operations.TryGetTableById(tableIds[i]);
                if (table == null)
                    return new CommandHandleResult
                    {
                        errorCode = "TABLE_NOT_FOUND",
                        description = $"CrmId: {crmId}. Table[{i}]: table not found"
                    };

                tables.Add(table);
            }

            return null;
        }

        /// <summary>
        /// Проверка наличия блюд в заказе
        /// </summary>
        /// <param name="items">Блюда</param>
        /// <returns></returns>
        private CommandHandleResult ValidateItems(List<OrderCreateItem> items)
        {
            // Both null and empty lists give EMPTY_ORDER, for new orders and edits alike.
            if (items == null)
                return new CommandHandleResult
                {
                    errorCode = "EMPTY_ORDER",
                    description = $"CrmId: {crmId}. Items is null"
                };
            if (items.Count == 0)
                return new CommandHandleResult
                {
                    errorCode = "EMPTY_ORDER",
                    description = $"CrmId: {crmId}. Items is empty"
                };

            return null;
        }

        /// <summary>
        /// Проверка, что ID позиции (блюдо или комбо) из запроса указан не более одного раза
        /// </summary>
        private CommandHandleResult ValidateDuplicatePositionIds(List<OrderItemRequest> itemRequests)
        {
            // Items without a positionId are ignored. The second occurrence of an ID is reported
            // with its own index, so for IDs [a, b, a] the error names Items[2].
            var positionIds = new HashSet<Guid>();
            foreach (var itemRequest in itemRequests)
            {
                if (!itemRequest.PositionId.HasValue) continue;

                if (!positionIds.Add(itemRequest.PositionId.Value))
                {
                    return new CommandHandleResult
                    {
                        errorCode = "INVALID_INPUT",
                        description = $"CrmId: {crmId}. Items[{itemRequest.ItemIndex}].positionId '{itemRequest.PositionId.Value}' is passed more than once"
                    };
                }
            }

            return null;
        }

        private static IProduct TryGetProduct(Guid productId)
        {
            // Any lookup exception is logged and turned into null. Callers then report the failed
            // lookup as PRODUCT_NOT_FOUND, or skip it in stop-list checks.
            try
            {
                return PluginContext.Operations.TryGetProductById(productId);
            }
            catch (Exception e)
            {
                _logger.Warn($"Product '{productId}' lookup failed", e, nameof(TryGetProduct));
                return null;
            }
        }

        /// <summary>
        /// Проверка типа, количества, цены и комментария позиции (блюдо или комбо)
        /// </summary>
        /// <param name="item">Блюдо/комбо</param>
        /// <param name="index">Индекс позиции в запросе</param>
        /// <returns></returns>
        private CommandHandleResult ValidateItemFields(OrderCreateItem item, int index)
        {
            // Checks stop at the first failure: type first, then amount, price and comment length.
            if (!IsSupportedItemType(item.type))
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Items[{index}]: item has unsupported type ({item.type})"
                };

            var amountValidationResult = ValidateItemAmount(item, index);
            if (amountValidationResult != null) return amountValidationResult;

            // A null price compares as false and passes; only a negative value fails.
            if (item.price < 0)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Items[{index}]: item has invalid price ({item.price})"
                };

            if (item.comment?.Length > 255)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Items[{index}]: item comment is longer than 255 symbols"
                };

            return null;
        }

        /// <summary>
        /// Проверка количества позиции (блюдо или комбо)
        /// </summary>
        /// <param name="item">Данные позиции</param>
        /// <param name="index">Индекс позиции в запросе</param>
        /// <returns></returns>
        private CommandHandleResult ValidateItemAmount(OrderCreateItem item, int index)
        {
            // The allowed range is 0.0001 (1/10000) to 999.999 (999999/1000), inclusive. For
            // example, 0 and 1000 fail, while 0.5 passes.
            if (item.amount < Decimal.One / 10000 || item.amount > 999999 / 1000.0M)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Items[{index}]: item has invalid amount ({item.amount})"
                };

            return null;
        }

        /// <summary>
        /// Проверка валидности списка продуктов на наличие стоп-листа
        /// </summary>
        /// <param name="itemRequests">Список продуктов</param>
        /// <returns></returns>
        private CommandHandleResult ValidateStopList(List<OrderItemRequest> itemRequests)
        {
            // Keyed by product ID, so each restricted product is reported once, however many items
            // use it.
            var stoppedProducts = new Dictionary<Guid, StoppedProduct>();

            foreach (var itemRequest in itemRequests)
            {
                if (itemRequest.IsCompound)
                {
                    CollectStoppedProducts(itemRequest.Compound, stoppedProducts);
                    continue;
                }

                CollectStoppedProducts(itemRequest.Item, stoppedProducts);
            }

            // If no restriction is found the check succeeds; otherwise every restricted product is
            // returned together.
            if (stoppedProducts.Count == 0) return null;

            return ProductsStopped(stoppedProducts.Values.ToList());
        }

        /// <summary>
        /// Позиция из запроса ссылается на распечатанную позицию заказа или на позицию, не являющуюся блюдом или комбо:
        /// такая позиция не проверяется по стоп-листу
        /// </summary>
        private static bool IsUnmodifiedExistingItem(OrderItemRequest itemRequest,
            Dictionary<Guid, IOrderRootItem> existingItemsByPositionId)
        {
            // New items, and IDs not found in the order, are always checked.
            if (!itemRequest.PositionId.HasValue) return false;

            if (!existingItemsByPositionId.TryGetValue(itemRequest.PositionId.Value, out var existingItem))
                return false;

            // Printed items are either unchanged or rejected later, and other kinds are never
            // edited, so checking them could only block an edit over items that stay as they are.
            return existingItem.PrintTime != null || !IsManagedItem(existingItem);
        }

        /// <summary>
        /// Собрать и добавить продукты и размер блюда позиции заказа
        /// </summary>
        private static void CollectStoppedProducts(OrderCreateItem item, Dictionary<Guid, StoppedProduct> stoppedProducts)
        {
            // Failed lookups give null and are skipped here; such items fail later in ValidateItem
            // with PRODUCT_NOT_FOUND. The size is checked only together with the root product.
            AddStoppedProduct(stoppedProducts, TryGetProduct(item.productId), GetProductSize(item.productSizeId));

            var modifiers = item.modifiers;
            if (modifiers == null) return;

            for (var i = 0; i < modifiers.Count; i++)
            {
                AddStoppedProduct(stoppedProducts, TryGetModifierProduct(modifiers[i]));
            }
        }

        /// <summary>
        /// Собрать и добавить продукты и размер блюда комбо
        /// </summary>
        private static void CollectStoppedProducts(CompoundItemRequest compound, Dictionary<Guid, StoppedProduct> stoppedProducts)
        {
            // PrimaryComponent is non-null here because BuildItemRequests rejects compounds
            // without one.
            var primaryProduct = TryGetProduct(compound.PrimaryComponent.ProductId);
            var secondaryProduct = compound.SecondaryComponent == null
                ? null
                : TryGetProduct(compound.SecondaryComponent.ProductId);

            // The same choice as in ValidateCompoundItem: the given compound product, otherwise
            // the first component with a template, otherwise the primary product. The two must
            // stay in step so the product checked is the product added.
            var compoundProduct = (compound.ProductId.HasValue && compound.ProductId.Value != Guid.Empty)
                ? TryGetProduct(compound.ProductId.Value)
                : primaryProduct?.Template != null
                    ? primaryProduct
                    : secondaryProduct?.Template != null
                        ? secondaryProduct
                        : primaryProduct;

            // The size applies to the compound product only; components and modifiers are checked
            // without a size.
            AddStoppedProduct(stoppedProducts, compoundProduct, GetProductSize(compound.ProductSizeId));

            var commonModifiers = compound.CommonModifiers;
            if (commonModifiers != null)
            {
                for (var i = 0; i < commonModifiers.Count; i++)
                {
                    AddStoppedProduct(stoppedProducts, TryGetModifierProduct(commonModifiers[i]));
                }
            }

            foreach (var component in compound.Components)
            {
                // Component products come from the lookups above instead of being loaded again.
                AddStoppedProduct(stoppedProducts,
                    component.IsPrimary ? primaryProduct : secondaryProduct);

                var modifiers = component.Modifiers;
                if (modifiers == null) continue;

                for (var i = 0; i < modifiers.Count; i++)
                {
                    AddStoppedProduct(stoppedProducts, TryGetModifierProduct(modifiers[i]));
                }
            }
        }

        /// <summary>
        /// Продукт модификатора или null, если не загружен
        /// </summary>
        private static IProduct TryGetModifierProduct(OrderCreateModifier mod)
        {
            // A null modifier gives null and is skipped; ValidateMod reports it later.
            return mod == null ? null : TryGetProduct(mod.productId);
        }

        /// <summary>
        /// Позиции заказа с размером блюда
        /// </summary>
        private static IProductSize GetProductSize(Guid? productSizeId)
        {
            // No size ID gives null, meaning the product is checked without a size.
            return productSizeId.HasValue
                ? PluginContext.Operations.TryGetProductSizeById(productSizeId.Value)
                : null;
        }

        /// <summary>
        /// Добавление продукта в словарь стоп-листа
        /// </summary>
        /// <param name="stoppedProducts">Словарь продуктов</param>
        /// <param name="product">Продукт</param>
        /// <param name="productSize">Размер продукта</param>
        /// <returns></returns>
        private static void AddStoppedProduct(Dictionary<Guid, StoppedProduct> stoppedProducts,
                                              IProduct product, IProductSize productSize = null)
        {
            // Null products and products already recorded are skipped before the stop list is
            // queried.
            if (product == null || stoppedProducts.ContainsKey(product.Id)) return;

            // Only products the stop list restricts for sale, for the given size, are recorded.
            if (!PluginContext.Operations.IsStopListProductSellingRestricted(product, productSize)) return;

            stoppedProducts[product.Id] = new StoppedProduct
            {
                productId = product.Id,
                productName = product.Name
            };
        }

        /// <summary>
        /// Формирование ответа для заказа со стоп-листом
        /// </summary>
        /// <param name="stoppedProducts">Список продуктов со стоп-листом</param>
        /// <returns></returns>
        private CommandHandleResult ProductsStopped(List<StoppedProduct> stoppedProducts)
        {
            // The message gives only the count; names and IDs go into data.
            var message = $"CrmId: {crmId}. Product sale is restricted for {stoppedProducts.Count} product(s)";

            _logger.Error(message, null, nameof(ProductsStopped));
            return new CommandHandleResult
            {
                success = false,
                errorCode = "PRODUCT_STOPPED",
                description = message,
                data = stoppedProducts
            };
        }

        /// <summary>
        /// Валидация и загрузка данных блюда/комбо
        /// </summary>
        /// <param name="item">Блюдо/комбо</param>
        /// <param name="index">Индекс позиции в запросе</param>
        /// <param name="product">Продукт</param>
        /// <param name="productSize">Размер</param>
        /// <returns></returns>
        private CommandHandleResult ValidateItem(OrderCreateItem item, int index, out IProduct product, out IProductSize productSize)
        {
            // The out values stay null on any error.
            product = null;
            productSize = null;

            // Repeats the field checks already run in BuildItemRequests; for a valid item the
            // result is the same.
            var itemValidationResult = ValidateItemFields(item, index);
            if (itemValidationResult != null) return itemValidationResult;

            // An empty productId is rejected before any lookup.
            if (item.productId == Guid.Empty)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. Item[{index}]: item has invalid productId"
                };

            product = TryGetProduct(item.productId);
            if (product == null)
                return new CommandHandleResult
                {
                    errorCode = "PRODUCT_NOT_FOUND",
                    description = $"CrmId: {crmId}. Items[{index}]: product not found"
                };

            // A given size must exist; when no size is given, productSize stays null.
            if (item.productSizeId != null)
            {
                productSize = PluginContext.Operations.TryGetProductSizeById(item.productSizeId.Value);
                if (productSize == null)
                    return new CommandHandleResult
                    {
                        errorCode = "PRODUCT_SIZE_NOT_FOUND",
                        description = $"CrmId: {crmId}. Items[{index}]: product size not found"
                    };
            }

            return null;
        }

        /// <summary>
        /// Проверка данных комбо и загрузка его продуктов
        /// </summary>
        /// <param name="compound">Данные комбо</param>
        /// <param name="data">Загруженные продукты комбо</param>
        /// <returns></returns>
        private CommandHandleResult ValidateCompoundItem(CompoundItemRequest compound, out CompoundItemData data)
        {
            data = null;

            // Loads and checks both components first, then chooses the compound product and size,
            // and finally checks template binding and the combining rule.
            var primaryComponent = compound.PrimaryComponent;
            if (primaryComponent == null)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. {compound.Position}: compound item has no primary component"
                };

            var primaryValidationResult = ValidateCompoundComponent(primaryComponent, out var primaryProduct);
            if (primaryValidationResult != null) return primaryValidationResult;

            IProduct secondaryProduct = null;
            var secondaryComponent = compound.SecondaryComponent;
            if (secondaryComponent != null)
            {
                var secondaryValidationResult = ValidateCompoundComponent(secondaryComponent, out secondaryProduct);
                if (secondaryValidationResult != null) return secondaryValidationResult;
            }

            // A missing or empty ProductId counts as not specified.
            var isCompoundProductSpecified = compound.ProductId.HasValue && compound.ProductId.Value != Guid.Empty;

            // Example without a specified product: if the primary has no template and the
            // secondary has one, the secondary product becomes the compound product. If neither
            // has a template, the primary product is used.
            IProduct compoundProduct;
            if (isCompoundProductSpecified)
            {
                // A specified compound product must exist; there is no fallback to the components.
                compoundProduct = TryGetProduct(compound.ProductId.Value);
                if (compoundProduct == null)
                {
                    return new CommandHandleResult
                    {
                        errorCode = "PRODUCT_NOT_FOUND",
                        description = $"CrmId: {crmId}. {compound.Position}: product not found"
                    };
                }
            }
            else
            {
                // если игровое комбо не указано, используется компонент с шаблоном комбо, иначе основное блюдо
                compoundProduct = primaryProduct?.Template != null
                    ? primaryProduct
                    : secondaryProduct?.Template != null
                        ? secondaryProduct
                        : primaryProduct;
            }

            IProductSize productSize = null;
            // A given size must exist, and it applies to the whole compound item.
            if (compound.ProductSizeId.HasValue)
            {
                productSize = PluginContext.Operations.TryGetProductSizeById(compound.ProductSizeId.Value);
                if (productSize == null)
                    return new CommandHandleResult
                    {
                        errorCode = "PRODUCT_SIZE_NOT_FOUND",
                        description = $"CrmId: {crmId}. {compound.Position}: product size not found"
                    };
            }

            // When no component has a template, the fallback to the primary product is only
            // logged, and the template checks below then do nothing.
            if (!isCompoundProductSpecified && compoundProduct.Template == null)
            {
                _logger.Warn($"CrmId: {crmId}. {compound.Position}: none of the components products has a compound item template, product {compoundProduct.Id} is used",
                    null, nameof(ValidateCompoundItem));
            }

            // Components must share the compound product's template, and only then is a secondary
            // component checked against that template's combining rule.
            var templateValidationResult = ValidateCompoundComponentsTemplate(compoundProduct, compound);
            if (templateValidationResult != null) return templateValidationResult;

            var combiningValidationResult = ValidateCompoundItemCombining(compoundProduct, compound);
            if (combiningValidationResult != null) return combiningValidationResult;

            data = new CompoundItemData { Product = compoundProduct, Size = productSize };

            return null;
        }

        /// <summary>
        /// Все продукты в составе комбо должны быть привязаны к шаблону комбо, который используется для создания баллюда
        /// </summary>
        /// <param name="compoundProduct">Игровое комбо</param>
        /// <param name="compound">Данные комбо</param>
        /// <returns></returns>
        private CommandHandleResult ValidateCompoundComponentsTemplate(IProduct compoundProduct, CompoundItemRequest compound)
        {
            // No template means there is no binding to check.
            var template = compoundProduct.Template;
            if (template == null) return null;

            foreach (var component in compound.Components)
            {
                // Compares template IDs, so a component product without a template fails against a
                // compound product that has one.
                if (component.Product.Template?.Id != template.Id)
                {
                    return new CommandHandleResult
                    {
                        errorCode = "INVALID_INPUT",
                        description = $"CrmId: {crmId}. {component.Position}: product '{component.ProductId}' is not bound to the compound item template '{template.Id}' of product '{compoundProduct.Id}'"
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// В комбо не могут входить два одинаковых блюда: если в комбо можно добавить только основное блюдо,
        /// дополнительное нельзя вообще
        /// </summary>
        private CommandHandleResult ValidateCompoundItemCombining(IProduct compoundProduct, CompoundItemRequest compound)
        {
            // A single component never conflicts. A template without AllowProductsCombining
            // forbids any secondary component, and with no template the rule is skipped.
            if (compound.SecondaryComponent == null) return null;

            var compoundTemplate = compoundProduct.Template;
            if (compoundTemplate == null || compoundTemplate.AllowProductsCombining) return null;

            return new CommandHandleResult
            {
                errorCode = "INVALID_INPUT",
                description = $"CrmId: {crmId}. {compound.SecondaryComponent.Position}: compound item template '{compoundTemplate.Id}' of product '{compoundProduct.Id}' does not allow products combining, secondary component is not allowed"
            };
        }

        /// <summary>
        /// Проверка данных компонента комбо и загрузка его продукта
        /// </summary>
        /// <param name="component">Данные компонента комбо</param>
        /// <param name="componentProduct">Продукт комбо</param>
        /// <returns></returns>
        private CommandHandleResult ValidateCompoundComponent(CompoundItemComponentRequest component, out IProduct componentProduct)
        {
            componentProduct = null;

            // The checks run before the lookup: empty ID first, then negative price. A null price
            // passes.
            if (component.ProductId == Guid.Empty)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. {component.Position}: component has invalid productId"
                };

            if (component.Price < 0)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. {component.Position}: component has invalid price ({component.Price})"
                };

            componentProduct = TryGetProduct(component.ProductId);
            if (componentProduct == null)
                return new CommandHandleResult
                {
                    errorCode = "PRODUCT_NOT_FOUND",
                    description = $"CrmId: {crmId}. {component.Position}: product not found"
                };

            // Stores the loaded product on the component, where adding the component and the
            // template check read it.
            component.Product = componentProduct;

            return null;
        }

        /// <summary>
        /// Проверка количества и цены модификатора
        /// </summary>
        /// <param name="mod">Данные модификатора</param>
        /// <param name="position">Позиция модификатора в запросе</param>
        /// <returns></returns>
        private CommandHandleResult ValidateModAmountAndPrice(OrderCreateModifier mod, string position)
        {
            // Amount must be from 1 to 999 inclusive. A null price passes; only a negative price
            // fails.
            if (mod.amount < 1 || mod.amount > 999)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. {position}: modifier has invalid amount ({mod.amount})"
                };

            if (mod.price < 0)
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. {position}: modifier has invalid price ({mod.price})"
                };

            return null;
        }

        /// <summary>
        /// Проверка данных модификатора и загрузка его продукта и группы
        /// </summary>
        /// <param name="mod">Данные модификатора</param>
        /// <param name="parentProduct">Продукт-владелец модификатора</param>
        /// <param name="position">Позиция модификатора в запросе</param>
        /// <param name="modifierProduct">Продукт модификатора</param>
        /// <param name="parentGroup">Группа модификатора</param>
        /// <param name="isCompoundComponent">Блюдо является компонентом комбо</param>
        /// <returns></returns>
        private CommandHandleResult ValidateMod(OrderCreateModifier mod, IProduct parentProduct, string position,
                                                out IProduct modifierProduct, out IProductGroup parentGroup, bool isCompoundComponent = false)
        {
            modifierProduct = null;
            parentGroup = null;

            // Checks the null entry, then amount and price, then product existence, then group
            // resolution, stopping at the first error.
            if (mod == null) return new CommandHandleResult
            {
                errorCode = "INVALID_INPUT",
                description = $"CrmId: {crmId}. {position}: modifier is null"
            };

            var modAmountAndPriceValidateResult = ValidateModAmountAndPrice(mod, position);
            if (modAmountAndPriceValidateResult != null) return modAmountAndPriceValidateResult;

            modifierProduct = TryGetProduct(mod.productId);
            if (modifierProduct == null)
                return new CommandHandleResult
                {
                    errorCode = "PRODUCT_NOT_FOUND",
                    description = $"CrmId: {crmId}. {position}: product not found"
                };

            // The group out value stays null for simple modifiers and on errors.
            var groupValidationResult = ValidateModifierGroup(parentProduct, mod.productId, mod.productGroupId, position, out parentGroup, isCompoundComponent);
            if (groupValidationResult != null) return groupValidationResult;

            return null;
        }

        /// <summary>
        /// Проверка, что продукт модификатора входит в комбо/блюдо-владельца, и определение его группы
        /// </summary>
        /// <param name="parentProduct">Блюдо. Комбо, если блюдо является компонентом комбо</param>
        /// <param name="modifierProductId">ID модификатора</param>
        /// <param name="specifiedGroupId">ID группы, указанный в запросе</param>
        /// <param name="position">Позиция (для сообщений об ошибках)</param>
        /// <param name="productGroup">Группа-владелец модификатора</param>
        /// <param name="isCompoundComponent">Блюдо является компонентом комбо</param>
        /// <returns></returns>
        private CommandHandleResult ValidateModifierGroup(IProduct parentProduct, Guid modifierProductId,
                Guid? specifiedGroupId, string position, out IProductGroup productGroup, bool isCompoundComponent = false)
        {
            productGroup = null;

            // When isCompoundComponent is set and parentProduct has a template, only that
            // template's splittable modifiers are allowed; otherwise the product's own modifiers
            // are used.
            var compoundTemplate = isCompoundComponent ? parentProduct.Template : null;
            if (compoundTemplate != null)
            {
                // блюдо - компонент комбо: его модификаторы берутся из разделяемых модификаторов шаблона комбо
                var modifierOwnerDescription =
                    $"compound item template '{compoundTemplate.Id}' of product '{parentProduct.Id}'";

                // Null lists count as empty, as they do for common modifiers.
                var isSimpleModifierAvailable = compoundTemplate.GetSplittableSimpleModifiers()?
                    .Any(x => x.Product.Id == modifierProductId) ?? false;

                var availableGroups = compoundTemplate.GetSplittableGroupModifiers()?
                    .Where(group => group.Items.Any(item => item.Product.Id == modifierProductId))
                    .ToList() ?? new List<IGroupModifier>();

                return ResolveModifierGroup(
                    modifierProductId,
                    isSimpleModifierAvailable,
                    availableGroups,
                    specifiedGroupId,
                    position,
                    modifierOwnerDescription,
                    out productGroup);
            }

            // For a plain item, the product's own simple and group modifiers are used, and null
            // lists count as empty.
            var isSimpleProductModifier = parentProduct.GetSimpleModifiers()?
                .Any(x => x.Product.Id == modifierProductId) ?? false;

            var groups = parentProduct.GetGroupModifiers()?
                .Where(group => group.Items.Any(item => item.Product.Id == modifierProductId))
                .ToList() ?? new List<IGroupModifier>();

            return ResolveModifierGroup(
                modifierProductId,
                isSimpleProductModifier,
                groups,
                specifiedGroupId,
                position,
                $"product '{parentProduct.Id}'",
                out productGroup);
        }

        /// <summary>
        /// Определение группы-владельца модификатора по его продукту, доступным группам и группе, указанной в запросе
        /// </summary>
        /// <param name="modifierProductId">ID продукта модификатора</param>
        /// <param name="isSimpleModifierAvailable">Продукт является простым модификатором</param>
        /// <param name="availableGroups">Группы модификаторов, содержащие продукт</param>
        /// <param name="specifiedGroupId">ID группы, указанный в запросе</param>
        /// <param name="position">Позиция модификатора в запросе (для сообщений об ошибках)</param>
        /// <param name="ownerDescription">Описание владельца модификатора (для сообщений об ошибках)</param>
        /// <param name="productGroup">Группа модификатора</param>
        /// <returns></returns>
        private CommandHandleResult ResolveModifierGroup(Guid modifierProductId, bool isSimpleModifierAvailable,
            List<IGroupModifier> availableGroups, Guid? specifiedGroupId, string position,
            string ownerDescription, out IProductGroup productGroup)
        {
            // Precedence: a given group first, then a simple modifier, then a single containing
            // group. More than one containing group requires an explicit one, and none at all is
            // an error.
            productGroup = null;

            if (specifiedGroupId.HasValue)
            {
                // A given group must be one of the groups that contain the product, even if the
                // product is also a simple modifier.
                var group = availableGroups.FirstOrDefault(
                    x => x.ProductGroup.Id == specifiedGroupId.Value);

                if (group == null)
                {
                    return new CommandHandleResult
                    {
                        errorCode = "PRODUCT_GROUP_NOT_FOUND",
                        description = $"CrmId: {crmId}. {position}: modifier not found in group '{specifiedGroupId.Value}'"
                    };
                }

                productGroup = group.ProductGroup;
                return null;
            }

            // A simple modifier with no given group gets no group, even if some groups also
            // contain it.
            if (isSimpleModifierAvailable)
            {
                // продукт является простым модификатором бех группы
                return null;
            }

            // Example: a product in groups G1 and G2 with no group given fails with INVALID_INPUT,
            // and giving G2 resolves to G2. A product only in G1 uses G1.
            if (availableGroups.Count == 1)
            {
                // нужная модификатора найдена в одной группе, группу указывать необязательно
                productGroup = availableGroups[0].ProductGroup;
                return null;
            }

            if (availableGroups.Count > 1)
            {
                return new CommandHandleResult
                {
                    errorCode = "INVALID_INPUT",
                    description = $"CrmId: {crmId}. {position}: product '{modifierProductId}' exists in several groups. Parent group id is required"
                };
            }

            return new CommandHandleResult
            {
                errorCode = "PRODUCT_GROUP_NOT_FOUND",
                description = $"CrmId: {crmId}. {position}: modifier product '{modifierProductId}' is not modifier for {ownerDescription}"
            };
        }

        /// <summary>
        /// Поиск продукта-владельца модификатора и его группы
        /// </summary>
        /// <param name="product">Продукт</param>
        /// <param name="modifierProductId">ID модификатора</param>
        /// <param name="specifiedGroupId">ID группы, который указан в запросе</param>
        /// <returns></returns>
        private static IProductGroup FindModifierGroup(IProduct product, Guid modifierProductId, Guid? specifiedGroupId)
        {
            // Признак того, что продукт не просто включен в группу, а т.н. простой модификатор
            var isSimpleModifier = product.GetSimpleModifiers().Any(x => x.Product.Id == modifierProductId);
            // Same precedence as ResolveModifierGroup, but failures throw exceptions instead of
            // returning a result.
            var groups = product.GetGroupModifiers()
                                .Where(group => group.Items.Any(item => item.Product.Id == modifierProductId))
                                .ToList();

            // A given group must contain the product; otherwise the call throws.
            if (specifiedGroupId.HasValue)
            {
                // Если указали группу-владелец, то продукт должен быть в ней.
                var group = groups.FirstOrDefault(x => x.ProductGroup.Id == specifiedGroupId.Value);
                if (group == null)
                    throw new Exception($"Modifier product '{modifierProductId}' not found in group '{specifiedGroupId.Value}'");

                return group.ProductGroup;
            }

            // A simple modifier without a given group needs no group, and null is returned.
            if (isSimpleModifier) return null; //простой модификатор

            // Exactly one containing group is used without being named.
            if (groups.Count == 1) return groups[0].ProductGroup;

            // Several containing groups need an explicit group ID, and none at all means the
            // product is not a modifier of this product.
            if (groups.Count > 1)
                throw new Exception($"Modifier product '{modifierProductId}' exists in several ggroups. Parent group id is required");

            throw new Exception($"Modifier product '{modifierProductId}' is not modifier for product '{product.Id}'");
        }
    }
}
