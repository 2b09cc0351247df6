/*
 * Customer name and phone supplied when an order is created.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class OrderCreateCustomer
    {
        public string name { get; set; }

        public string phone { get; set; }
    }
}
