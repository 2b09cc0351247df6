/*
 * Fetches cloud settings for the host restaurant over HTTP. The request URL is the configured
 * cloud-settings address, or the built-in default when that setting is null, joined with a fixed
 * relative path. The restaurant's CRM id goes in the query string.
 */
using Newtonsoft.Json;
using Resto.Front.Api.ZenbeNo.Helpers.BaseHttpClient;
using Resto.Front.Api.ZenbeNo.LogSender.Helpers;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Properties;

namespace Resto.Front.Api.ZenbeNo.Setting
{
	public class CloudSettingsClient : BaseHttpClient
	{
		private const string DEFAULT_CLOUD_SETTINGS_URL = "https://service.cloud.example";

		private readonly string relativePath = "api/settings/getSettings";

		public CloudSettingsClient() : base(
			prefix: "CloudSettings",
			baseUrl: Settings.Default.cloudSettings_Url ?? DEFAULT_CLOUD_SETTINGS_URL,
			sendLogs: true,
			serializerSettings: new JsonSerializerSettings { Formatting = Formatting.None }
		)
		{
			skipBaseUrl = true;
		}

		public CloudSettings GetCloudSettings()
		{
			var serverAddress = UrlHelper.CombineUrl(Settings.Default.cloudSettings_Url ?? DEFAULT_CLOUD_SETTINGS_URL, relativePath);

			return Get<CloudSettings>(
				 url: serverAddress,
				 statusCode: out _,
				 queryParam: $"crmId=" + PluginContext.Operations.GetHostRestaurant()?.CrmId.ToString()
			);
		}
	}
}
