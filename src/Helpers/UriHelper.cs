using System;

namespace Resto.Front.Api.ZenbeNo.Helpers
{
    internal static class UriHelper
    {
        public static Uri CombineUri(string baseUrl, string realativePath)
        {
            if (baseUrl == null)
            {
                throw new ArgumentNullException(nameof(baseUrl));
            }

            var editedBaseUrl = baseUrl.TrimEnd('/');
            var editedPath = realativePath.TrimStart('/');

            return new Uri($"{editedBaseUrl}/{editedPath}");
        }
    }
}
