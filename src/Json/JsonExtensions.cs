/*
 * Serializes any object to a JSON string with the shared JsonSettings.Default settings.
 */
using Newtonsoft.Json;

namespace Resto.Front.Api.ZenbeNo.Json
{
    public static class JsonExtensions
    {
        public static string ToJson(this object data)
        {
            return JsonConvert.SerializeObject(data, JsonSettings.Default);
        }
    }
}
