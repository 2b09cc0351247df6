/*
 * Payload of the settings response: access token, hash and the settings.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
	public class ObdatecSettingsResponseData
	{
		public string access_token { get; set; }

        public string hash { get; set; }

		public ObdatecSettings settings { get; set; }
	}
}
