/*
 * Payment progress for an order: the amount paid and flags for waiting, cancellation, success and
 * start; payment_started is a public field.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class OrderPaymentInformation
    {
        public decimal paid { get; set; }

        public bool wait_for_payment { get; set; }

        public bool cancel { get; set; }

        public bool payment_succesful { get; set; }
        public bool payment_started;
    }
}
