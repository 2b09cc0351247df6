/*
 * A JSON model of a cafe session summary: the session's identity and times, order counts, summed
 * order totals and the per-order details.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.SessionReport.Models
{
    public class SessionReport
    {
        [JsonProperty("reportId")]
        public Guid ReportId { get; set; }

        [JsonProperty("sessionId")]
        public Guid SessionId { get; set; }

        [JsonProperty("sessionNumber")]
        public int SessionNumber { get; set; }

        [JsonProperty("openTime")]
        public DateTime OpenTime { get; set; }

        /// <summary>
        /// SessionReportManager sets this to the local time when the report is built. Orders closed
        /// after it are not counted.
        /// </summary>
        [JsonProperty("closeTime")]
        public DateTime CloseTime { get; set; }

        [JsonProperty("ordersCount")]
        public int OrdersCount { get; set; }

        /// <summary>
        /// The number of orders that have at least one processed payment of the plugin payment
        /// type.
        /// </summary>
        [JsonProperty("typeOrdersCount")]
        public int TypeOrdersCount { get; set; }

        [JsonProperty("fullSum")]
        public decimal FullSum { get; set; }

        [JsonProperty("resultSum")]
        public decimal ResultSum { get; set; }

        [JsonProperty("typeSum")]
        public decimal TypeSum { get; set; }

        [JsonProperty("orders")]
        public List<SessionOrderReport> Orders { get; set; } = new List<SessionOrderReport>();
    }
}
