using System;
using System.Collections.Generic;
using System.Linq;

namespace Resto.Front.Api.ZenbeNo.Http
{
    internal static class QueryBuilder
    {
        /// <summary>
        /// Builds "k=v&amp;k=v" with keys and values URL-encoded; a null value is sent empty.
        /// </summary>
        public static string BuildQuery(Dictionary<string, string> parameters)
        {
            return string.Join("&", parameters.Select(p => $"{Uri.EscapeDataString(p.Key)}={Uri.EscapeDataString(p.Value ?? "")}"));
        }
    }
}
