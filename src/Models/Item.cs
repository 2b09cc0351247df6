/*
 * Base shape of an order line: id, position, type, product type, name, quantity, price, cost,
 * discount and markings. When an order is read, ItemConverter checks the type string to build a
 * ProductItem or CompoundItem instead of a plain Item.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Item
    {
        public const string ProductType = "Product";
        public const string CompoundType = "Compound";

        public string id { get; set; }

        public Guid? positionId { get; set; }

        // "Product" / "Compound"
        public string type { get; set; }

        public int? productType { get; set; }

        public string name { get; set; }

        public decimal quantity { get; set; }

        public decimal price { get; set; }

        public decimal cost { get; set; }

        public decimal discount { get; set; }

        public List<Marking> markings { get; set; }
    }
}
