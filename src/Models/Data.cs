using Newtonsoft.Json.Linq;

namespace Resto.Front.Api.ZenbeNo.Models
{
    /// <summary>
    /// Settings payload with its hash, without the access token that ObdatecData also carries.
    /// </summary>
    public class Data
    {
        public string hash { get; set; }

        public ObdatecSettings settings { get; set; }
    }
}
