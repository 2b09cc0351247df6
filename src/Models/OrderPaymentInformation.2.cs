/*
 * Paid amount plus flags for waiting, cancel, success and start of a payment; payment_started is a
 * public field, not a property.
 */
using System.Runtime.CompilerServices;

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
