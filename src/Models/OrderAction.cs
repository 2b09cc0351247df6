/*
 * Records an order id, its table id and whether the order was deleted.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class OrderAction
    {
        public Guid OrderId { get; set; }
        public Guid TableId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
