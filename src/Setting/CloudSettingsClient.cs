/*
 * Reads cloud settings for the host restaurant with one GET through the shared base HTTP client.
 * The constructor points the client at the configured settings URL or a default, and turns off
 * base-URL merging. GetCloudSettings therefore builds the full URL itself and adds the
 * restaurant's CRM id as the query.
 */
using Newtonsoft.Json;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.ZenbeNo.Http;
using Resto.Front.Api.ZenbeNo.Http.BaseHttpClient;
using Resto.Front.Api.ZenbeNo.Json;
using Resto.Front.Api.ZenbeNo.Models;
using Resto.Front.Api.ZenbeNo.Properties;
using System.Net;

namespace Resto.Front.Api.ZenbeNo.Setting
{
    public class CloudSettingsClient : BaseHttpClient
    {
        const string DEFAULT_CLOUD_SETTINGS_URL = "https://settings.example";

        private readonly string relativePath = "api/settings/getSettings";

        public CloudSettingsClient()
            : base(
                "CloudSettings",
                Settings.Default.cloudSettings_Url ?? DEFAULT_CLOUD_SETTINGS_URL,
                skipLogResponseData: true,
                jsonSerializerSettings: new JsonSerializerSettings
                {
                    Formatting = Formatting.None,
                },
                httpClient: null)
        {
            SkipBaseUrl = true; // Пропускаем merge baseUrl и parthUrl
        }

        public CloudSettings GetCloudSettings()
        {
            // Uses the same fallback as the constructor, so a missing URL setting still leads to
            // the default host.
            var url = UrlHelper.CombineUrl(Settings.Default.cloudSettings_Url ?? DEFAULT_CLOUD_SETTINGS_URL, relativePath);

            // With no host restaurant the value is empty and the query is just "crmId=".
            string query = $"crmId={PluginContext.Operations.GetHostRestaurant()?.CrmId}";

            // The status code is discarded; callers see only the deserialized result.
            return Get<CloudSettings>(url, out HttpStatusCode statusCode, query: query);
        }
    }
}
