/*
 * Payment applied to an order, holding its id, amount, name and type.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class AppliedPayment
    {
        public string id { get; set; }
        public decimal sum { get; set; }
        public String name { get; set; }
        public String type { get; set; }
    }
}
