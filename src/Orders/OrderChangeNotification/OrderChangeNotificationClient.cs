/*
 * Posts order change notifications to the api/webhook/plugin path of the payment service. The
 * constructor gives the base client a name, a true flag and JSON settings that drop null values
 * and write compact output. Each send combines the server address held by the base class with the
 * relative path and returns the boolean result of Post.
 */
using System.Net;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Logger;
using Resto.Front.Api.ZenbeNo.Orders.OrderChangeNotification.Models;
using Resto.Front.Api.ZenbeNo.Setting;

namespace Resto.Front.Api.ZenbeNo.Orders.OrderChangeNotification
{
    public class OrderChangeNotificationClient : PaymentServiceClient
    {
        private readonly string _relativePath = "api/webhook/plugin";

        public OrderChangeNotificationClient(IPaymentServiceAddressProvider serviceAddressProvider)
            : base(serviceAddressProvider,
                "OrderChangeNotificationClient",
                true,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    Formatting = Formatting.None
                })
        {
        }

        public bool SendOrderChange(OrderChangeNotificationRequest request)
        {
            return Post(UrlHelper.CombineUrl(_serverAddress, _relativePath), out HttpStatusCode result, request);
        }
    }
}
