/*
 * A JSON model of one closed order in a session report, carrying its sums and the list of its
 * payments.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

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

        /// <summary>
        /// Filled by SessionReportManager with the sum of this order's processed payments of the
        /// plugin payment type.
        /// </summary>
        [JsonProperty("typeSum")]
        public decimal TypeSum { get; set; }

        [JsonProperty("payments")]
        public List<SessionOrderPaymentTypeReport> Payments { get; set; } = new List<SessionOrderPaymentTypeReport>();
    }
}
