/*
 * Payload of the settings reply: an access token, a hash and the Obdatec settings.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.Models
{
    public class ObdatecSettingsResponseData
    {
        public String access_token { get; set; }
        public String hash { get; set; }
        public ObdatecSettings settings { get; set; }
    }
}
