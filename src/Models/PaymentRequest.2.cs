/*
 * Payment request for one order: sum, discount, close options, an optional station id and the
 * block_order flag.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class PaymentRequest
    {
        public Guid orderId { get; set; }
        public decimal sum { get; set; }
        public decimal discount { get; set; }
        public CloseOptions closeOptions { get; set; }

        public Guid? station { get; set; }

        public bool block_order { get; set; }
    }
}
