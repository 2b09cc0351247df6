/*
 * Snapshot of an order in JSON form: ids, creation time, waiter, table, status, prepay flag,
 * items, discounts, payments, totals, CRM id, processed payment sum and number. The items list
 * applies ItemConverter to each element, so every entry is read as a ProductItem, CompoundItem or
 * plain Item according to its type field.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Order
    {
        public string id { get; set; }

        public string whenCreated { get; set; }

        public Waiter waiter { get; set; }
        
        public string tableId { get; set; }

        public string status { get; set; }

        public bool waitingPrepay { get; set; }

		[JsonProperty(ItemConverterType = typeof(ItemConverter))]
        public List<Item> items { get; set; }

        public List<Discount> discounts { get; set; }

        public List<AppliedPayment> payments { get; set; }

        public decimal total { get; set; }

        public decimal sum { get; set; }

        public string tableNumber { get; set; }

        public string organizationId { get; set; }

        public string terminalId { get; set; }

        public string crmId { get; set; }

        public decimal processedPaymentSum { get; set; }

        public int number { get; set; }
    }
}
