/*
 * One discount on an order, with its name, amount and type.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Discount
    {
        public string name { get; set; }

        public decimal sum { get; set; }

        public string type { get; set; }
    }

}
