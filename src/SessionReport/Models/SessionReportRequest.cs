using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;

namespace Resto.Front.Api.ZenbeNo.SessionReport.Models
{
    /// <summary>
    /// The wire form of a session report plus the base request fields. The new members hide any
    /// base members of the same names.
    /// </summary>
    public class SessionReportRequest : BaseReqRespModel
    {
        [JsonProperty("reportId")]
        public new Guid ReportId { get; set; }

        [JsonProperty("sessionId")]
        public new Guid SessionId { get; set; }

        [JsonProperty("sessionNumber")]
        public new int SessionNumber { get; set; }

        [JsonProperty("openTime")]
        public new DateTime OpenTime { get; set; }

        [JsonProperty("closeTime")]
        public new DateTime CloseTime { get; set; }

        [JsonProperty("orders")]
        public List<SessionOrderReport> Orders { get; set; } = new List<SessionOrderReport>();

        [JsonProperty("ordersCount")]
        public new int OrdersCount { get; set; }

        [JsonProperty("typeOrdersCount")]
        public new int TypeOrdersCount { get; set; }

        [JsonProperty("fullSum")]
        public new decimal FullSum { get; set; }

        [JsonProperty("resultSum")]
        public new decimal ResultSum { get; set; }

        [JsonProperty("typeSum")]
        public new decimal TypeSum { get; set; }

        /// <summary>
        /// Scalars are copied at call time, so later changes to the report's totals are not seen.
        /// Orders is the same list instance, so later changes to it are.
        /// </summary>
        public SessionReportRequest(SessionReport report)
        {
            if (report == null) throw new ArgumentNullException(nameof(report));

            ReportId = report.ReportId;
            SessionId = report.SessionId;
            SessionNumber = report.SessionNumber;
            OpenTime = report.OpenTime;
            CloseTime = report.CloseTime;
            Orders = report.Orders;
            OrdersCount = report.OrdersCount;
            TypeOrdersCount = report.TypeOrdersCount;
            FullSum = report.FullSum;
            ResultSum = report.ResultSum;
            TypeSum = report.TypeSum;
        }
    }
}
