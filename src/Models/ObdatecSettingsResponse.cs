/*
 * Response envelope for the settings request: the data payload plus status, error code and
 * message.
 */
namespace Resto.Front.Api.ZenbeNo.Models
{
	public class ObdatecSettingsResponse
	{
		public ObdatecSettingsResponseData data { get; set; }

		public string status { get; set; }

		public string errorCode { get; set; }

		public string message { get; set; }
	}
}
