/*
 * Joins a base URL and a relative path into one absolute Uri.
 */
using System;

namespace Resto.Front.Api.ZenbeNo.LogSender.Helpers
{
    internal static class UriHelper
    {
        public static Uri CombineUri(string baseUrl, string realativePath)
        {
            if (baseUrl == null)
            {
                throw new ArgumentNullException(nameof(baseUrl));
            }

            // Trimming both sides leaves exactly one slash at the join, so a base ending in a
            // slash and a path starting with one still give base/path.
            var resultBase = baseUrl.TrimEnd('/');
            var resultRelative = realativePath.TrimStart('/');
            return new Uri($"{resultBase}/{resultRelative}");
        }
    }
}
