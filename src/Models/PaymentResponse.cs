/*
 * Result of a payment: the paid order id, its status, sumToPay and crmId.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class PaymentResponse
    {
        public Guid paidOrderId { get; set; }

        public string orderStatus { get; set; }

        public decimal sumToPay { get; set; }

        public string crmId { get; set; }
    }
}
