// Stand-in for the host program's SDK: the front's operations, written from the plug-in's calls.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.DataTransferObjects;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>The front's operations; each edit is made on behalf of the given credentials.</summary>
    public interface IOperationService
    {
        // Users and sessions
        ICredentials AuthenticateByPin(string pin);
        ICredentials AuthenticateByUser(IUser user, Guid sessionId);
        IUser GetUser(ICredentials credentials);
        IUser GetCurrentUser();
        IUser TryGetUserById(Guid id);
        IReadOnlyList<IUser> GetUsers(bool includeDeleted);
        IReadOnlyList<IRole> GetUserRoles(IUser user);
        bool HasPermission(IUser user, string permissionCode);
        bool OpenPersonalSession(ICredentials credentials, IRole role, IUser user);
        void ClosePersonalSession(ICredentials credentials);

        // Organization
        IRestaurant GetHostRestaurant();
        ITerminal GetHostTerminal();
        ITerminal GetTerminalById(Guid id);
        ITerminalSettings GetHostTerminalSettings();
        ITerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<ITerminalsGroup> GetTerminalsGroups();
        IReadOnlyList<ITerminal> GetTerminalsGroupTerminals(ITerminalsGroup terminalsGroup);
        IReadOnlyList<IRestaurantSection> GetTerminalsGroupRestaurantSections(ITerminalsGroup terminalsGroup);
        IReadOnlyList<IRestaurantSection> GetRestaurantSections();
        ITable TryGetTableById(Guid id);
        IReadOnlyList<ICafeSession> GetCafeSessions();
        bool IsAllCafeSessionsOpen();

        // Orders
        /// <summary>openOnly leaves out closed orders.</summary>
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool openOnly);
        IOrder GetOrderById(Guid id);
        IOrder TryGetOrderById(Guid id);
        IDeliveryOrder TryGetDeliveryOrderById(Guid id);
        IReadOnlyList<IOrderType> GetOrderTypes();
        IReadOnlyList<IDeliveryCancelCause> GetDeliveryCancelCauses();
        IClient GetClientById(Guid id);
        IClient TryGetClientByPhone(string phone, ICredentials credentials);
        IClient CreateClient(Guid id, string name, List<PhoneDto> phones, string cardNumber, DateTime dateCreated, ICredentials credentials);
        void TryEditCurrentOrder(Action<(IOrder order, IOperationService operationService, IViewManager viewManager)> edit);
        void ChangeOrderWaiter(IOrder order, IUser waiter, ICredentials credentials);
        void ChangeOrderComment(string comment, IOrder order, ICredentials credentials);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrder order, ICredentials credentials);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        void PrintOrderItems(IOrder order, IReadOnlyList<IOrderCookingItem> items, ICredentials credentials);
        void BillOrder(IOrder order, int timeoutSeconds, ICredentials credentials);
        void DeleteOrder(IOrder order, ICredentials credentials);
        void CancelNewDeliveryAndHideItemsFromOlap(IDeliveryOrder order, IDeliveryCancelCause cause, ICredentials credentials);
        CheckSplitResultDto NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);

        // Edit sessions
        IEditSession CreateEditSession();
        ISubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        /// <summary>Runs the operation on a session of its own that keeps the orders it edits until it returns.</summary>
        void ExecuteContinuousOperation(Action<IOperationService> operation);

        // Payments
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor);
        IPaymentItem AddExternalPaymentItem(decimal sum, bool excludeFromReports, IPaymentItemAdditionalData additionalData, IOrganizationDetailsInfo organizationDetailsInfo, IPaymentType paymentType, IOrder order, ICredentials credentials, IClient customer = null);
        void ChangePaymentItemSum(decimal sum, decimal tipSum, decimal changeSum, IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void DeleteExternalPaymentItem(IPaymentItem paymentItem, IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool enablePrintChequeOnClient, ICredentials credentials, string chequeAdditionalInfo);

        // Assortment and stop list
        IHierarchicalMenu GetHierarchicalMenu();
        IProduct TryGetProductById(Guid id);
        IProductSize TryGetProductSizeById(Guid id);
        IReadOnlyList<IProductSize> GetDisabledSizesByProduct(IProduct product);
        IReadOnlyList<IProductSize> GetProductScaleSizes(IProductScale scale);
        decimal? GetPrice(IProduct product, IProductSize size, IPriceCategory priceCategory, DateTime date);
        bool IsStopListProductSellingRestricted(IProduct product, IProductSize size);
        Dictionary<ProductAndSize, decimal> GetStopListProductsRemainingAmounts();

        // Plug-in integration
        IDisposable AddButtonToPluginsMenu(string caption, Action<(IViewManager viewManager, IReceiptPrinter printer)> callback);
        IDisposable RegisterExternalOperation<TRequest, TResponse>(string serviceName, string operationName, Func<(TRequest request, string sessionId, int terminalNumber, Guid orderId), TResponse> handler);
        TResponse CallExternalOperation<TRequest, TResponse>(int moduleId, string serviceName, string operationName, TRequest request, ITerminal terminal);
        void AddNotificationMessage(string message, string source, TimeSpan? timeout = null);
        void AddErrorMessage(string message, string source);
    }

    /// <summary>A payment system that the plug-in registers under its key.</summary>
    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
    }
}
