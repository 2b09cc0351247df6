/*
 * Posts a stop list to a host derived from the configured service address, with null fields
 * dropped from the JSON and no indentation. SendStopList rewrites the first dot-separated label of
 * that address, posts the request to a fixed relative path, and returns the parsed response with
 * the HTTP status through the out parameter.
 */
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Setting;
using Resto.Front.Api.ZenbeNo.Stoplist.Models;

namespace Resto.Front.Api.ZenbeNo.Stoplist
{
    public class StoplistClient : PaymentServiceClient
    {
        private readonly string relativePath = "api/stoplist/plugin";

        private readonly string _stopListPart = "stoplist";

        public StoplistClient(IPaymentServiceAddressProvider serviceAddressProvider) : base(serviceAddressProvider, "Stoplist", true, new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            Formatting = Formatting.None
        }) { }

        public AddStopListResponse SendStopList(AddStoplistRequest request, out HttpStatusCode statusCode)
        {
            var address = _serverAddress;
            // Example: an address shaped like first.second.third becomes
            // first-stoplist.second.third, while an empty or null address is passed on unchanged.
            if (!string.IsNullOrEmpty(_serverAddress))
            {
                var splittedString = _serverAddress.Split('.');
                var firstPart = splittedString != null && splittedString.Length > 0 ?
                    splittedString[0] + "-"+ _stopListPart : string.Empty;
                address = string.Join(".", new[] { firstPart }.Concat(splittedString.Skip(1)));
            }

            return Post<AddStopListResponse>(UrlHelper.CombineUrl(address, relativePath), out statusCode, request);
        }
    }
}
