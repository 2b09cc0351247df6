/*
 * Sends a menu to the payment service's plug-in menu endpoint and reads the reply as an
 * AddMenuResponse through the inherited JSON Post.
 */
using System.Net;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.MenuTransfer.Models;
using Resto.Front.Api.ZenbeNo.Setting;

namespace Resto.Front.Api.ZenbeNo.MenuTransfer
{
    public class MenuTransferClient : PaymentServiceClient
    {
        private readonly string relativePath = "api/menu/plugin";

        /// <summary>
        /// Null fields are left out of request bodies.
        /// </summary>
        public MenuTransferClient(IPaymentServiceAddressProvider serviceAddressProvider) : base(serviceAddressProvider, "MenuTransfer", true, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        }) { }

        /// <summary>
        /// The url is _serverAddress joined with relativePath, and the result and statusCode come
        /// straight from the inherited Post&lt;T&gt;.
        /// </summary>
        public AddMenuResponse SendMenu(AddMenuRequest request, out HttpStatusCode statusCode)
        {
            return Post<AddMenuResponse>(UrlHelper.CombineUrl(_serverAddress, relativePath), out statusCode, request);
        }
    }
}
