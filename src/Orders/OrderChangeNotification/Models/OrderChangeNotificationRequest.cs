/*
 * Wraps one Order snapshot under the order key for the change webhook.
 */
using Resto.Front.Api.ZenbeNo.Models;

namespace Resto.Front.Api.ZenbeNo.Orders.OrderChangeNotification.Models
{
    public class OrderChangeNotificationRequest
    {
        public Order order { get; set; }
    }
}
