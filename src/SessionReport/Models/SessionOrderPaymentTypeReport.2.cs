/*
 * A JSON model of one payment in an order, holding its type name, sum and payment status.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Orders;

namespace Resto.Front.Api.ZenbeNo.SessionReport.Models
{
    public class SessionOrderPaymentTypeReport
    {
        [JsonProperty("type")]
        public string Type { get; set; }

        [JsonProperty("sum")]
        public decimal Sum { get; set; }

        [JsonProperty("status")]
        public PaymentStatus Status { get; set; }
    }
}
