/*
 * The body sent to the session report endpoint. It copies every field of a SessionReport and adds
 * the identifiers inherited from BaseReqRespModel, which the caller sets afterwards.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Models.ReqResp;
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.SessionReport.Models
{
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

        /// <summary>
        /// Copies each report field one by one, so a new field added to SessionReport must also be
        /// added here, or it will not be sent.
        /// </summary>
        public SessionReportRequest(SessionReport report) 
        {
            // A null report is rejected before any field is read.
            if (report == null)
            {
                throw new ArgumentNullException(nameof(report));
            }

            ReportId = report.ReportId;
            SessionId = report.SessionId;
            SessionNumber = report.SessionNumber;
            OpenTime = report.OpenTime;
            CloseTime = report.CloseTime;
            // Only the list reference is assigned, so the request and the report share the same
            // list of orders.
            Orders = report.Orders;
            OrdersCount = report.OrdersCount;
            TypeOrdersCount = report.TypeOrdersCount;
            FullSum = report.FullSum;
            ResultSum = report.ResultSum;
            TypeSum = report.TypeSum;
        }
    }
}
