/*
 * Extends the request envelope with a success flag and an integer timeout.
 */
using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class BaseServiceModel : BaseRequestModel
    {
        public bool success { get; set; }
        public int timeout { get; set; }
    }
}
