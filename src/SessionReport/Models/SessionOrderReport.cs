/*
 * One closed order in the session report, with its sums, TypeSum for approved plugin-type payments
 * only, and all its payments.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Resto.Front.Api.ZenbeNo.SessionReport.Models
{
    public class SessionOrderReport
    {
        [JsonProperty("orderId")]
        public Guid OrderId { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }

        [JsonProperty("fullSum")]
        public decimal FullSum { get; set; }

        [JsonProperty("typeSum")]
        public decimal TypeSum { get; set; }

        [JsonProperty("payments")]
        public List<SessionOrderPaymentTypeReport> Payments { get; set; } = new List<SessionOrderPaymentTypeReport>();
    }
}
