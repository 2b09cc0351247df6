/*
 * Waiter on an order, with an optional id, a name and a phone.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class Waiter
    {
        public Guid? id { get; set; }
        public string name { get; set; }
        public string phone { get; set; }
    }
}
