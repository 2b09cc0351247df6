/*
 * Registers a payment type that the cashier cannot add by hand and that takes no action of its own
 * when paid, returned or cancelled. CollectData always rejects manual entry, and the two query
 * methods give fixed answers. The processor keeps no per-order state. OrderPaymentInformation,
 * declared below, is the flag set that ObdatecPaymentProcessor.Pay polls while it waits for an
 * outside payment.
 */
namespace Resto.Front.Api.ZenbeNo
{
    using System;

    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.ZenbeNo.Logger;
    using Resto.Front.Api.UI;

    /// <summary>
    /// Процессор оплаты скидкой.
    /// </summary>
    public class ObdatecDiscountPaymentProcessor : IPaymentProcessor
    {
        private static readonly PluginLogger _logger = new PluginLogger("ObdatecPaymentProcessor");
        /// <summary>
        /// This is a separate static field from ObdatecPaymentProcessor.OrderPayInfo, so a write to
        /// one is never seen through the other.
        /// </summary>
        public static OrderPaymentInformation OrderPayInfo = new OrderPaymentInformation();

        /// <summary>
        /// Идентификатор платёжной системы.
        /// </summary>
        public string PaymentSystemKey => "ObdatecQrDiscount";

        /// <summary>
        /// Название платёжной системы.
        /// </summary>
        public string PaymentSystemName => "ObdatecQrDiscount";

        /// <summary>
        /// Answers true for every sum, order and payment type, including a null order id.
        /// </summary>
        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            return true;
        }

        /// <summary>
        /// Always throws, so the interactive path for this payment type always fails, with a
        /// message that it cannot be added manually.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            throw new PaymentActionFailedException("Нельзя добавлять вручную");
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager,
            IPaymentDataContext context)
        {

        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Returns false for every order and payment item without inspecting them.
            return false;
        }

        /// <summary>
        /// Безналичный платеж
        /// </summary>
        /// <param name="sum">Сумма</param>
        /// <param name="order">Заказ</param>
        /// <param name="paymentItem">Тип оплаты</param>
        /// <param name="pointOfSale"></param>
        /// <param name="transactionId"></param>
        /// <param name="cashier"></param>
        /// <param name="operationService"></param>
        /// <param name="printer"></param>
        /// <param name="viewManager"></param>
        /// <param name="context"></param>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {            
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {

        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {

        }
    }

    /// <summary>
    /// Carries flags between ObdatecPaymentProcessor.Pay, which polls them every 100 ms, and the
    /// code that reports the outcome of an outside payment. Pay replaces the whole instance at the
    /// start of each attempt, so flags from an earlier order never carry over.
    /// </summary>
    public class OrderPaymentInformation
    {
        /// <summary>
        /// Once Pay sees this set to true, it hides its wait window for 15 seconds and restarts its
        /// two-minute limit.
        /// </summary>
        public bool payment_started = false;
        /// <summary>
        /// Any value above zero ends Pay's wait. A value within 1 of the requested sum succeeds,
        /// and any other value fails the payment.
        /// </summary>
        public decimal paid { get; set; } = 0;
        /// <summary>
        /// Pay sets this to true when it starts waiting and resets it to false in its finally
        /// block, whatever the outcome.
        /// </summary>
        public bool wait_for_payment { get; set; } = false;
        /// <summary>
        /// When true, Pay aborts with PaymentActionCancelledException on its next poll.
        /// </summary>
        public bool cancel { get; set; } = false;
        /// <summary>
        /// Pay sets this only on the success path and never clears it, so it stays true until the
        /// next attempt replaces the instance.
        /// </summary>
        public bool payment_succesful { get; set; } = false;
    }
}
