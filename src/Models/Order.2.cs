/*
 * Order payload with its id and creation time as strings, the waiter, table id and number, lists
 * of items, discounts and payments, several amount fields, organization, terminal and CRM ids, and
 * a numeric order number.
 */
using Resto.Front.Api.Data.Organization;
using System.Collections.Generic;
using Resto.Front.Api.Data.Organization.Sections;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Order
    {
        public string id { get; set; }
        public string whenCreated { get; set; }
        public Waiter waiter { get; set; }
        public string tableId { get; set; }
        public string status { get; set; }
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
