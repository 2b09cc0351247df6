// Stand-in for the host program's SDK: the in-memory front's operations on one terminal, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;

namespace Resto.Front.Api.StandIn
{
    /// <summary>The operations of the front as seen from one terminal of the group.</summary>
    public class OperationService : IOperationService
    {
        private readonly StandInFront front;

        /// <summary>True for a continuous operation's session while its action runs: the orders it edits stay held.</summary>
        internal bool Holding;

        internal OperationService(StandInFront front, Terminal terminal)
        {
            this.front = front;
            Terminal = terminal;
        }

        public Terminal Terminal { get; }

        // Users and sessions
        public ICredentials AuthenticateByPin(string pin) =>
            new Credentials { User = front.Users.FirstOrDefault(u => u.Pin == pin) ?? throw new InvalidOperationException("No user has this PIN") };

        public ICredentials AuthenticateByUser(IUser user, Guid sessionId) => new Credentials { User = user };

        public IUser GetUser(ICredentials credentials) => ((Credentials)credentials).User;

        public IUser GetCurrentUser() => front.CurrentUser;

        public IUser TryGetUserById(Guid id) => front.Users.FirstOrDefault(u => u.Id == id);

        /// <summary>
        /// includeDeleted is ignored in this stub, so every user comes back, while the real service
        /// leaves deleted users out when includeDeleted is false.
        /// </summary>
        public IReadOnlyList<IUser> GetUsers(bool includeDeleted) => front.Users;

        public IReadOnlyList<IRole> GetUserRoles(IUser user) => ((User)user).Roles;

        public bool HasPermission(IUser user, string permissionCode) => ((User)user).Roles.Any(r => r.Permissions.Contains(permissionCode));

        public bool OpenPersonalSession(ICredentials credentials, IRole role, IUser user) => ((User)user).IsSessionOpen = true;

        public void ClosePersonalSession(ICredentials credentials) => ((User)GetUser(credentials)).IsSessionOpen = false;

        // Organization
        public IRestaurant GetHostRestaurant() => front.Restaurant;

        public ITerminal GetHostTerminal() => Terminal;

        public ITerminal GetTerminalById(Guid id) => front.Group.Terminals.First(t => t.Id == id);

        public ITerminalSettings GetHostTerminalSettings() => new TerminalSettings { IsMainTerminal = Terminal == front.Group.MainTerminal };

        public ITerminalsGroup GetHostTerminalsGroup() => front.Group;

        public IReadOnlyList<ITerminalsGroup> GetTerminalsGroups() => new[] { front.Group };

        public IReadOnlyList<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup terminalsGroup) => ((TerminalsGroup)terminalsGroup).Terminals;

        public IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup) =>
            front.Sections.Where(s => s.TerminalsGroup == terminalsGroup).ToList();

        public IReadOnlyList<IRestaurantSection> GetRestaurantSections() => front.Sections;

        public ITable TryGetTableById(Guid id) => front.Sections.SelectMany(s => s.Tables).FirstOrDefault(t => t.Id == id);

        public IReadOnlyList<ICafeSession> GetCafeSessions() => front.Locked(() => front.CafeSessions.ToList());

        public bool IsAllCafeSessionsOpen() => front.Locked(() => front.CafeSessions.Count > 0 && front.CafeSessions.Last().CloseTime == null);

        // Orders
        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool openOnly) => front.Orders()
            .Where(o => (includeDeleted || o.Status != OrderStatus.Deleted) && (!openOnly || o.Status == OrderStatus.New || o.Status == OrderStatus.Bill))
            .ToList();

        public IOrder GetOrderById(Guid id) => TryGetOrderById(id) ?? throw new InvalidOperationException($"Order {id} not found");

        public IOrder TryGetOrderById(Guid id) => front.Order(id);

        public IDeliveryOrder TryGetDeliveryOrderById(Guid id) => front.Order(id) as IDeliveryOrder;

        public IReadOnlyList<IOrderType> GetOrderTypes() => front.OrderTypes;

        public IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses() => front.CancelCauses;

        public IClient GetClientById(Guid id) => front.Locked(() => front.Clients.First(c => c.Id == id));

        public IClient TryGetClientByPhone(string phone, ICredentials credentials) =>
            front.Locked(() => front.Clients.FirstOrDefault(c => c.Phones.Any(p => p.PhoneValue == phone)));

        public IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials)
        {
            var client = new Client { Id = id, Name = name, Phones = phones };
            front.Add(front.Clients, client);
            return client;
        }

        public void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit)
        {
            if (front.CurrentScreen is IScreenWithOrder screen)
                edit((GetOrderById(screen.Order.Id), this, front.ViewManager));
        }

        public void ChangeOrderWaiter(IOrder order, IUser waiter, ICredentials credentials) => front.Edit(this, order, o => o.Waiter = waiter);

        public void ChangeOrderComment(string comment, IOrder order, ICredentials credentials) => front.Edit(this, order, o => o.Comment = comment);

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials) =>
            front.Edit(this, order, o => o.externalData[key] = value);

        public string TryGetOrderExternalDataByKey(IOrder order, string key) =>
            front.Order(order.Id).externalData.TryGetValue(key, out var value) ? value : null;

        /// <summary>
        /// This stub only stamps PrintTime on the matching items and prints nothing, while the real
        /// front sends the items to the kitchen printers.
        /// </summary>
        public void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials) =>
            front.Edit(this, order, o => o.items.Where(i => items.Any(p => p.Id == i.Id)).ToList().ForEach(i => i.PrintTime = DateTime.Now));

        /// <summary>
        /// This stub only sets the status to Bill, with no bill cheque printed and timeoutSeconds
        /// ignored, while the real front prints the bill cheque.
        /// </summary>
        public void BillOrder(IOrder order, int timeoutSeconds, ICredentials credentials) => front.Edit(this, order, o => o.Status = OrderStatus.Bill);

        public void DeleteOrder(IOrder order, ICredentials credentials) => front.Edit(this, order, o => o.Status = OrderStatus.Deleted);

        public void CancelNewDeliveryAndHideItemsFromOlap(IDeliveryOrder order, IDeliveryCancelCause cause, ICredentials credentials) =>
            front.Edit(this, order, o =>
            {
                var delivery = (DeliveryOrder)o;
                delivery.CancelTime = DateTime.Now;
                delivery.CancelCause = cause;
                delivery.Status = OrderStatus.Deleted;
            });

        /// <summary>The cash register of an item: its product's, else the terminal's.</summary>
        private PointOfSale Register(CookingItem item) => ((item as ProductItem)?.Product as Product)?.PointOfSale ?? Terminal.PointOfSale;

        /// <summary>An order whose items are sold at more than one cash register needs a split.</summary>
        public CheckSplitResultDto NeedToSplitOrderBeforePayment(IOrder order)
        {
            var registers = front.Order(order.Id).items.Where(i => !i.Deleted).Select(Register).Distinct().ToList();
            return registers.Count > 1
                ? new CheckSplitResultDto { CheckSplitRequiredResult = CheckSplitRequiredResult.Required }
                : new CheckSplitResultDto { PointOfSale = registers.FirstOrDefault() ?? Terminal.PointOfSale };
        }

        /// <summary>The order keeps the items of its first cash register; those of each other one move to a new order.</summary>
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            var session = new EditSession();
            var parts = new List<IOrderStub> { order };
            foreach (var ids in front.Order(order.Id).items.Where(i => !i.Deleted).GroupBy(Register).Skip(1).Select(g => g.Select(i => i.Id).ToList()))
            {
                var part = new Order { tables = order.Tables.ToList(), Waiter = order.Waiter, Status = order.Status };
                parts.Add(part);
                session.Changes.Add(work =>
                {
                    work(part).items.AddRange(work(order).items.Where(i => ids.Contains(i.Id)));
                    work(order).items.RemoveAll(i => ids.Contains(i.Id));
                });
            }
            var submitted = front.Submit(this, session);
            return parts.Select(submitted.GetOrder).ToList();
        }

        // Edit sessions
        public IEditSession CreateEditSession() => new EditSession();

        public ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials) => front.Submit(this, (EditSession)editSession);

        public void ExecuteContinuousOperation(Action<IOperationService> operation)
        {
            var session = new OperationService(front, Terminal) { Holding = true };
            try
            {
                operation(session);
            }
            finally
            {
                front.Release(session);
            }
        }

        // Payments
        public IReadOnlyList<IPaymentType> GetPaymentTypes() => front.Locked(() => front.PaymentTypes.ToList());

        public string GetPaymentSystemKey(IPaymentType paymentType) => ((PaymentType)paymentType).Key;

        /// <summary>Adds a payment type under the processor's key unless one is there; disposing takes the added one away.</summary>
        public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor)
        {
            if (front.Locked(() => front.PaymentTypes.Any(t => t.Key == paymentProcessor.PaymentSystemKey)))
                return System.Reactive.Disposables.Disposable.Empty;
            return front.Add(front.PaymentTypes, new PaymentType { Name = paymentProcessor.PaymentSystemName, Key = paymentProcessor.PaymentSystemKey });
        }

        public IPaymentItem AddExternalPaymentItem(decimal sum, bool excludeFromReports, IPaymentItemAdditionalData additionalData, IOrganizationDetailsInfo organizationDetailsInfo, IPaymentType paymentType, IOrder order, ICredentials credentials, IClient customer = null)
        {
            var item = new PaymentItem { Sum = sum, Type = paymentType, AdditionalData = additionalData, IsProcessedExternally = true, Status = PaymentStatus.Approved };
            front.Edit(this, order, o => o.payments.Add(item));
            return item;
        }

        public void ChangePaymentItemSum(decimal sum, decimal tipSum, decimal changeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            front.Edit(this, order, o => o.payments.First(p => p.Id == ((PaymentItem)paymentItem).Id).Sum = sum);

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) => front.Edit(this, order, o =>
        {
            if (paymentItem.IsProcessedExternally)
                throw new ConstraintViolationException("An external payment item is deleted with DeleteExternalPaymentItem");
            o.payments.RemoveAll(p => p.Id == ((PaymentItem)paymentItem).Id);
        });

        public void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials) =>
            front.Edit(this, order, o => o.payments.RemoveAll(p => p.Id == ((PaymentItem)paymentItem).Id));

        /// <summary>Processes the payments and closes the order; they must cover it.</summary>
        public void PayOrder(IOrder order, bool enablePrintChequeOnClient, ICredentials credentials, string chequeAdditionalInfo) => front.Edit(this, order, o =>
        {
            if (o.payments.Sum(p => p.Sum) < o.ResultSum)
                throw new PaymentActionFailedException($"Payments of order {o.Number} do not cover its sum");
            o.payments.ForEach(p => p.Status = PaymentStatus.Approved);
            o.Status = OrderStatus.Closed;
            o.CloseTime = DateTime.Now;
        });

        // Assortment and stop list
        public IHierarchicalMenu GetHierarchicalMenu() => front.Menu;

        public IProduct TryGetProductById(Guid id) => front.Products.FirstOrDefault(p => p.Id == id);

        public IProductSize TryGetProductSizeById(Guid id) =>
            front.Products.Select(p => p.Scale).OfType<ProductScale>().SelectMany(s => s.Sizes).FirstOrDefault(s => s.Id == id);

        public IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product) => ((Product)product).DisabledSizes;

        public IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale) => ((ProductScale)scale).Sizes;

        /// <summary>
        /// The price category and date are ignored in this stub, so the price depends on the size
        /// alone, while the real service looks the price up by category and date.
        /// </summary>
        public decimal? GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime date) => ((Product)product).PriceOf(size);

        public bool IsStopListProductSellingRestricted(IProduct product, IProductSize size) => front.IsStopped(product, size);

        public Dictionary<ProductAndSize, decimal> GetStopListProductsRemainingAmounts() => front.StopList();

        // Plug-in integration
        public IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback) =>
            front.Add(front.Buttons, (Terminal, caption, callback));

        public IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest request, string sessionId, int terminalNumber, Guid orderId), TResponse> handler) =>
            front.Add(front.ExternalOperations, (Terminal.Id, serviceName, operationName, (Delegate)handler));

        /// <summary>Calls, on this thread, the handler that the given terminal registered; throws when it registered none.</summary>
        public TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal)
        {
            var handler = front.Locked(() => front.ExternalOperations.LastOrDefault(o => o.Terminal == terminal.Id && o.Service == serviceName && o.Operation == operationName).Handler)
                ?? throw new InvalidOperationException($"Terminal {terminal.Name} has no external operation {serviceName}.{operationName}");
            return ((Func<(TRequest, string, int, Guid), TResponse>)handler)((request, null, Terminal.Number, Guid.Empty));
        }

        /// <summary>
        /// In this stub the message is only stored in a list and source and timeout are ignored,
        /// while the real front shows it on the terminal's screen.
        /// </summary>
        public void AddNotificationMessage(string message, string source, TimeSpan? timeout = null) => front.Add(front.NotificationMessages, message);

        /// <summary>
        /// In this stub the message is only stored in a list, while the real front shows it to the
        /// user as an error.
        /// </summary>
        public void AddErrorMessage(string message, string source) => front.Add(front.ErrorMessages, message);
    }
}
