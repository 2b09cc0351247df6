/*
 * Discount entry on an order, with its name, amount and type.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Discount
    {
        public String name { get; set; }
        public decimal sum { get; set; }
        public String type { get; set; }
    }
}
