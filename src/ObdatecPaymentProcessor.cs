/*
 * Takes payment for fast-food orders by waiting for an outside party to report the payment, rather
 * than charging anything itself. Pay first checks that socket use is enabled and connected, and
 * requires the remaining balance to be paid in one go. It then resets the shared static
 * OrderPayInfo and polls it every 100 ms while a cancellable wait window is shown on the UI
 * thread. Outside code reports progress through payment_started, paid and cancel. Pay reports
 * success back through payment_succesful and clears wait_for_payment when it exits. CanPaySilently
 * keeps silent payment away from the order that is open on the pay screen.
 */
namespace Resto.Front.Api.ZenbeNo
{
    using System;
    using System.Diagnostics;    
    using System.Windows;

    using Resto.Front.Api.Data.Common;
    using Resto.Front.Api.Data.Orders;
    using Resto.Front.Api.Data.Organization;
    using Resto.Front.Api.Data.Payments;
    using Resto.Front.Api.Data.Screens;
    using Resto.Front.Api.Data.Security;
    using Resto.Front.Api.Exceptions;
    using Resto.Front.Api.ZenbeNo.Properties;
    using Resto.Front.Api.UI;
    using static ZenbeNo;

    using PluginLogger = Logger.PluginLogger;

    /// <summary>
    /// Процессор оплаты.
    /// </summary>
    public class ObdatecPaymentProcessor : IPaymentProcessor
    {
        private static readonly PluginLogger _logger = new PluginLogger("ObdatecPaymentProcessor");
        /// <summary>
        /// Public and static so that code outside this class can report progress into the current
        /// attempt. Pay assigns a new instance on every attempt, so any reference taken to an
        /// earlier instance no longer reaches the loop.
        /// </summary>
        public static OrderPaymentInformation OrderPayInfo = new OrderPaymentInformation();

        /// <summary>
        /// Идентификатор платёжной системы.
        /// </summary>
        public string PaymentSystemKey => "ObdatecQrPayment";

        /// <summary>
        /// Название платёжной системы.
        /// </summary>
        public string PaymentSystemName => "ObdatecQrPayment";

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            // This is null when the current screen is not an order pay screen; the comparison
            // below then fails, and silent payment is allowed.
            var currentOrderId = (CurrentScreen as IOrderPayScreen)?.Order.Id;
            // For example, paying order X silently while X's pay screen is open returns false,
            // while a null orderId or a different order returns true.
            if (orderId.HasValue && currentOrderId == orderId.Value)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns without collecting anything or throwing, unlike the discount processor, which
        /// rejects manual entry here.
        /// </summary>
        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {

        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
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
            // Fails before any waiting when socket use is off in settings or SocketState is false.
            // The bilingual message asks the user to check the internet connection or contact
            // support.
            if (!Settings.Default.connect_to_socket || !SocketState)
            {
                _logger.SignedInfo($"connect_to_socket = {Settings.Default.connect_to_socket}, SocketState = {SocketState}", nameof(Pay));
                throw new PaymentActionFailedException("Obdatec Мейрамханалары сервисі қолжетімсіз/Сервис Obdatec Рестораны недоступен.\r\n\r\nИнтернет байланысын тексеріңіз немесе техникалық қолдау қызметіне жүгініңіз./Проверьте интернет-соединение или обратитесь в техническую поддержку.\r\n\r\n");
            }


            _logger.SignedInfo("Order IsFastfood = "  + order.IsFastFoodOrder, nameof(Pay));
            // Orders that are not fast-food return at once, without waiting, touching OrderPayInfo
            // or showing a window.
            if (order.IsFastFoodOrder == false) return;

            // Only the whole remaining balance is accepted. For a ResultSum of 5000 with 2000
            // already processed, sum must be exactly 3000, and 2500 fails.
            if (sum != order.ResultSum - order.ProcessedPaymentsSum)
            { 
                throw new PaymentActionFailedException("Оплачивать можно только весь заказ");
            }

            WaitWindow wait_window = null;

            Stopwatch stopWatch = new Stopwatch();
            try
            {
                // A fresh instance clears paid, cancel and payment_started left from an earlier
                // attempt, so stale values cannot end this wait early.
                OrderPayInfo = new OrderPaymentInformation { wait_for_payment = true };
                
                _logger.SignedInfo("Fastfood payment for order " + order.Id.ToString(), nameof(Pay));

                // Set by the window's cancel callback. The lambda captures it, so the loop sees
                // clicks made on the UI thread.
                bool cancel = false;
                // The window is created and shown through the dispatcher so that it belongs to the
                // UI thread, while this method keeps blocking in the loop below.
                Application.Current.Dispatcher.Invoke(() => {
                    wait_window = new WaitWindow("Пожалуйста, подождите", () => { cancel = true; }); 
                    wait_window.Show(); 
                });
                stopWatch.Start();
                // Phase of the wait: 0 until payment_started is seen, 1 while the window is hidden
                // for 15 seconds, and 2 once it has been shown again.
                int wait_for_phone_number = 0;
                while (stopWatch.Elapsed < TimeSpan.FromMinutes(2))
                {
                    System.Threading.Thread.Sleep(100);
                    
                    // For example, if payment_started arrives after 30 s, the window closes and
                    // the stopwatch restarts, allowing up to two more minutes.
                    if (OrderPayInfo.payment_started && wait_for_phone_number == 0)
                    {
                        wait_for_phone_number = 1;
                        stopWatch.Reset();
                        stopWatch.Start();
                        Application.Current.Dispatcher.Invoke(() => { wait_window?.Close(); wait_window = null; });
                    }

                    // After 15 s in phase 1 the window is shown again so the cashier can cancel.
                    // Moving to phase 2 keeps this from repeating.
                    if (wait_for_phone_number == 1 && stopWatch.Elapsed > TimeSpan.FromSeconds(15))
                    {
                        wait_for_phone_number = 2;
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            wait_window = new WaitWindow("Пожалуйста, подождите", () => { cancel = true; });
                            wait_window.Show();
                        });
                    }

                    // Cancellation is checked before paid, so a cancel and a payment reported
                    // within the same 100 ms tick end as cancelled.
                    if (OrderPayInfo.cancel)
                    {
                        throw new PaymentActionCancelledException();
                    }
                    if (cancel)
                    {
                        throw new PaymentActionCancelledException();
                    }

                    if (OrderPayInfo.paid > 0)
                    {
                        // The tolerance is under 1 either way: for a sum of 3000, a paid value of
                        // 2999.5 succeeds, while 2998 or 3001 fails.
                        if (Math.Abs(OrderPayInfo.paid - sum) < 1)
                        {
                            _logger.SignedInfo("Payment successful", nameof(Pay));
                            OrderPayInfo.payment_succesful = true;
                            return;
                        }
                        throw new PaymentActionFailedException("Некорректная сумма платежа");
                    }
                    
                }
                // Reached only when the time limit passes with no payment, cancel or reported
                // amount.
                throw new PaymentActionFailedException("Заказ не оплачен");
            }            
            catch (PaymentActionCancelledException)
            {
                // Cancellations and failures are logged and rethrown unchanged; catching them
                // ahead of the general handler keeps them from being wrapped.
                _logger.SignedError("Cancellled", (Exception)null, nameof(Pay));
                throw;
            }
            catch (PaymentActionFailedException ex_pa)
            {
                _logger.SignedError("PaymentActionFailedException", ex_pa, nameof(Pay));
                throw;
            }
            catch (Exception ex)
            {
                _logger.SignedError("Error", ex, nameof(Pay));
                // Any other exception is turned into a PaymentActionFailedException that carries
                // the same message.
                throw new PaymentActionFailedException(ex.Message);

            }
            finally
            {
                // Runs on every exit, including success. It closes the window if it is still open
                // and clears wait_for_payment, but leaves payment_succesful as it was set.
                stopWatch.Stop();
                _logger.SignedInfo("Finally for payment for order " + order.Number.ToString(), nameof(Pay));
                Application.Current.Dispatcher.Invoke(() => { wait_window?.Close(); });
                OrderPayInfo.wait_for_payment = false;
            }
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
}
