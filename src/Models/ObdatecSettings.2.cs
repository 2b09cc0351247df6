using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Models
{
    /// <summary>
    /// Obdatec payment settings returned by the cloud; marked serializable.
    /// </summary>
    [Serializable]
    public class ObdatecSettings
    {
        public int paymentHoldTimeout { get; set; }
        public String obdatecQrPaymentUrl { get; set; }
        public String text { get; set; }
        public bool printObdatecQr { get; set; }
        public Dictionary<string, string> obdatecPartnerInfo { get; set; }
    }
}
