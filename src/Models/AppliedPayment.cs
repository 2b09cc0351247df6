/*
 * Carries one payment already applied to an order: its id, amount, name and type.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class AppliedPayment
    {
        public string id { get; set; }

        public decimal sum { get; set; }

        public string name { get; set; }

        public string type { get; set; }
    }
}
