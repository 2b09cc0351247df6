/*
 * Copies every field of a SessionReport into the request, and throws ArgumentNullException when
 * the report is null. The base fields such as id and terminalId are not set by the constructor;
 * the caller fills them through an object initializer after construction.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.SessionReport.Models
{
    /// <summary>
    /// The wire form of a session report plus the base request fields.
    /// </summary>
    public class SessionReportRequest : BaseReqRespModel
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

        [JsonProperty("orders")]
        public List<SessionOrderReport> Orders { get; set; } = new List<SessionOrderReport>();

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

        public SessionReportRequest(SessionReport report)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));

            ReportId = report.ReportId;
            SessionId = report.SessionId;
            SessionNumber = report.SessionNumber;
            OpenTime = report.OpenTime;
            CloseTime = report.CloseTime;
            // The list reference is assigned, not copied, so the request and the report share one
            // Orders list.
            Orders = report.Orders;
            OrdersCount = report.OrdersCount;
            TypeOrdersCount = report.TypeOrdersCount;
            FullSum = report.FullSum;
            ResultSum = report.ResultSum;
            TypeSum = report.TypeSum;
        }
    }
}
