/*
 * Internal reply after payment with the paid order id, order status, remaining sum and CRM id.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    class PaymentResponse
    {
        public Guid paidOrderId { get; set; }
        public String orderStatus { get; set; }
        public decimal sumToPay { get; set; }
        public string crmId { get; set; }
    }
}
