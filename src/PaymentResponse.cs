/*
 * Result that the Pay external operation serializes to JSON: order id, status, unpaid sum, CRM id.
 */
using System;

namespace Resto.Front.Api.ZenbeNo
{
    class PaymentResponse
    {
        public Guid paidOrderId { set; get; }
        public string orderStatus { set; get; }
        public decimal sumToPay { get; set; }
        public string crmId { get; set; }
    }
}
