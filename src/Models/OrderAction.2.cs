/*
 * Queued order change for OrdersTablesManager: order id, table id and whether it was removed.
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
