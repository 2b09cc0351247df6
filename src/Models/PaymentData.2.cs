/*
 * Payment data with an id, a name and a purchase id string.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class PaymentData
    {
        public Guid id { get; set; }
        public string name { get; set; }
        public String sberPurchaseId { get; set; }
    }
}
