using Newtonsoft.Json;

namespace Resto.Front.Api.ZenbeNo.Json
{
    public static class JsonSettings
    {
        /// <summary>
        /// A new instance on each read; reference loops of host objects are skipped.
        /// </summary>
        public static JsonSerializerSettings Default => new JsonSerializerSettings
        {
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };
    }
}
