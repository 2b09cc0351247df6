/*
 * Links an order to a table, with a flag that marks the order as deleted.
 */
namespace Resto.Front.Api.ZenbeNo
{
    public class OrderAction
    {
        public System.Guid OrderId { get; set; }
        public System.Guid TableId { get; set; }
        public bool IsDeleted { get; set; }
    }
}
