/*
 * Plain data classes that hold only public get/set properties and no logic: payments, discounts,
 * order items, a waiter, a payment request with its close options, and the settings record that
 * the setup dialog gets from socket.Connect and copies into the saved application settings.
 */
using System;
namespace Resto.Front.Api.ZenbeNo
{
    public class AppliedPayment
    {
        public string id { get; set; }
        public long sum { set; get; }
        public string name { set; get; }
        public string type { set; get; }
    }
    public class Discount
    {
        public string name { set; get; }
        public long sum { set; get; }
        public string type { set; get; }
    }
    public class Item
    {
        public string id { set; get; }
        public string type { set; get; }
        public string name { set; get; }
        public long quantity { set; get; }
        public long price { set; get; }
        public long cost { set; get; }
        /// <summary>
        /// Self-referencing list, so a modifier is itself an Item and may carry its own modifiers.
        /// </summary>
        public System.Collections.Generic.List<Item> modifiers { set; get; }
        public long discount { set; get; }
    }

    public class Waiter
    {
        public System.Guid? id { set; get; }
        public string name { set; get; }
        public string phone { set; get; }
    }
    public class PaymentRequest
    {
        public Guid orderId { get; set; }
       
        public decimal sum { get; set; }
       
        public CloseOptions closeOptions { get; set; }
    }
    public class CloseOptions
    {
        public bool needReceipt { get; set; }

        public string email { get; set; }
        public string phine { get; set; }

        public bool obdatecQrInclude { get; set; }
    }
    public class ObdatecSettings 
    {
        public string access_token { get; set; }
        public int paymentHoldTimeout { get; set; }

        /// <summary>
        /// Saved as precheque_url; the bill footer QR code is this value with the order id
        /// appended.
        /// </summary>
        public string obdatecQrPaymentUrl { get; set; }

        public string text { get; set;}

        public bool printObdatecQr { get; set; }
    }
}
