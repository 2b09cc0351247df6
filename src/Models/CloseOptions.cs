/*
 * Options for closing a paid order: a receipt flag, an email, a phone and the obdatecQrInclude
 * flag.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    public class CloseOptions
    {
        public bool needReceipt { get; set; }

        public string email { get; set; }

        public string phone { get; set; }

		public bool obdatecQrInclude { get; set; }
    }
}
