using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    /// <summary>
    /// Choices for closing an order: receipt delivery and whether a Obdatec QR is included.
    /// </summary>
    public class CloseOptions
    {
        public bool needReceipt { get; set; }
        public String email { get; set; }
        public String phone { get; set; }
        public bool obdatecQrInclude { get; set; }
    }
}
