/*
 * Order line with id, type, name, quantity, price, cost and discount; modifiers use the same Item
 * shape, so lines can nest inside lines.
 */
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Item
    {
        public string id { get; set; }
        public string type { get; set; }
        public string name { get; set; }
        public decimal quantity { get; set; }
        public decimal price { get; set; }
        public decimal cost { get; set; }
        public List<Item> modifiers { get; set; }
        public decimal discount { get; set; }
    }
}
