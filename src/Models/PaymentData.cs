/*
 * Identifies a payment type by id and name, with the sberPurchaseId string.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class PaymentData
    {
        public Guid id { get; set; }

        public string name { get; set; }

        public string sberPurchaseId { get; set; }
    }
}
