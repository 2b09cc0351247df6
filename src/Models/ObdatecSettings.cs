/*
 * Plugin settings received from the server: payment hold timeout, QR payment URL and text, flags
 * for printing the QR and the order, an order assignment flag, nested menu settings and a string
 * map of partner info.
 */
using System;
using System.Collections.Generic;

namespace Resto.Front.Api.ZenbeNo.Models
{
	/// <summary>
	/// Received inside ObdatecSettingsResponseData; menuSettings and obdatecPartnerInfo are null when
	/// absent.
	/// </summary>
	[Serializable]
	public class ObdatecSettings
	{
		public int paymentHoldTimeout { get; set; }

		public string obdatecQrPaymentUrl { get; set; }

		public string text { get; set; }

		public bool printObdatecQr { get; set; }

		public bool printOrder { get; set; }

        public bool canAssignOrder { get; set; }

        public ObdatecMenuSettings menuSettings { get; set; }

		public Dictionary<string, string> obdatecPartnerInfo { get; set; }
	}
}
