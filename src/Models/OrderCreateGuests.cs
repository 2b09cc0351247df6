/*
 * Guest count supplied when an order is created.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class OrderCreateGuests
    {
        public int count { get; set; }
    }
}
