/*
 * Session totals built by SessionReportManager: order counts, sums and per-order entries. TypeSum
 * and TypeOrdersCount cover only approved payments made with the plugin's payment type. Orders
 * starts as an empty list, so entries can be added without a null check.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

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

        [JsonProperty("closeTime")]
        public DateTime CloseTime { get; set; }

        [JsonProperty("ordersCount")]
        public int OrdersCount { get; set; }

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
