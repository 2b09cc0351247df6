/*
 * Service request whose payload is kept as an untyped JSON object, plus a description.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
    using Newtonsoft.Json.Linq;

    public class Request : BaseServiceModel
    {
        public JObject data { get; set; }
        public string description { get; set; }
    }
}
